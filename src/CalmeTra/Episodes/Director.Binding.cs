/*
 * Lists the templates that can start now. For each one it skips templates still in failure
 * backoff. It binds roles with BindActors and locations with BindLocations. It then builds the
 * reservation claims and scores the candidate. Matches is the per-actor test for binding.
 */
using System.Collections.Generic;
using System.Linq;

namespace CalmeTra.Episodes {
 // The Director's binding: which templates can start now, with which actors and stations, and how likely.
 public sealed partial class Director {
  const float restEnergy=.15f;
  List<Candidate> Candidates(){
   var list=new List<Candidate>();
   foreach(var t in catalog.templates){
    if(failureBackoff.TryGetValue(t.id,out float backoff)&&backoff>now)continue;
    var bound=new Dictionary<string,ActorState>();var places=new Dictionary<string,StationSpec>();
    if(!BindActors(t,t.roles,0,bound)||!BindLocations(t,0,places))continue;
    var claims=bound.Values.ToDictionary(a=>"actor:"+a.profile.id,a=>1);
    // Locations bound to the same station add up: slots 1 and 2 on station s claim "station:s" 3.
    foreach(var l in t.locations){string key="station:"+places[l.id].id;claims[key]=(claims.TryGetValue(key,out int n)?n:0)+l.slots;}
    // The score is weight × mean energy × novelty. For example, weight 1, energies 0.8 and 0.6,
    // and one actor with the template in recent give 1 × 0.7 × 0.5 = 0.35.
    float energy=bound.Values.Average(a=>a.energy),novelty=1f/(1+bound.Values.Count(a=>a.recent.Contains(t.id)));
    list.Add(new Candidate{template=t,actors=bound,locations=places,claims=claims,score=t.weight*energy*novelty});
   }
   return list;
  }
  /// <summary>
  /// An actor qualifies when it is in no episode, not held by a producer, already eligible, has
  /// energy of at least 0.15 and has a free actor slot.
  /// </summary>
  bool Matches(ActorState actor,RoleSlot role)=>actor.episodeId==null&&!producerHeld.Contains(actor.profile.id)&&actor.nextEligible<=now&&actor.energy>=restEnergy&&reservations.Available("actor:"+actor.profile.id,1);
 }
}
