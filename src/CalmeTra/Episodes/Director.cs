/*
 * Runs multi-actor episodes against an external action executor, driven by a caller-supplied clock
 * through Tick. The constructor validates the catalog and defines one reservation pool per actor
 * (capacity 1) and one per station (its capacity). Each planning pass picks scored candidates by a
 * weighted random draw, and Start claims their reservations under a lease that ends at the episode
 * deadline. Advance moves each plan through its beat graph: it starts beats whose predecessors are
 * done and whose required facts exist, then collects results that executor callbacks deliver.
 * Plans leave only through Finish, which releases reservations and updates actor cooldowns;
 * externally reserved commands share the same pools.
 */
using System; using System.Collections.Generic; using System.Linq;

namespace CalmeTra.Episodes {
 public sealed partial class Director:IDisposable {
  /// <summary>
  /// The claims map reservation keys ("actor:&lt;id&gt;", "station:&lt;id&gt;") to counts, and
  /// score is this candidate's weight in the roulette draw in Tick.
  /// </summary>
  sealed class Candidate{public EpisodeTemplate template;public Dictionary<string,ActorState> actors;public Dictionary<string,StationSpec> locations;public Dictionary<string,int> claims;public float score;}
  /// <summary>
  /// The done and running collections are keyed by beat id. abortPending keeps an abort alive
  /// across ticks while an uncancellable action is still out.
  /// </summary>
  sealed class Plan{public string id;public Candidate candidate;public HashSet<string> done=new HashSet<string>();public Dictionary<string,RunningBeat> running=new Dictionary<string,RunningBeat>();public float deadline;public bool abortPending;public string abortReason;}
  /// <summary>
  /// result stays null until an executor callback or a Begin exception supplies a final,
  /// non-pending result.
  /// </summary>
  sealed class RunningBeat{public Beat beat;public string token;public float deadline;public ActionResult result;}
  readonly EpisodeCatalog catalog;
  readonly IActionExecutor executor;
  readonly Dictionary<string,Plan> plans=new Dictionary<string,Plan>();
  readonly Dictionary<string,ActorState> actors;
  readonly HashSet<string> facts=new HashSet<string>();
  /// <summary>
  /// Finish stores, per template id, a time five units after a failed episode.
  /// </summary>
  readonly Dictionary<string,float> failureBackoff=new Dictionary<string,float>();
  readonly Reservations reservations=new Reservations();
  readonly HashSet<string> producerHeld=new HashSet<string>();
  /// <summary>
  /// rng is xorshift state and must stay nonzero, since a zero state would stay zero forever.
  /// serial only grows, so episode ids are never reused, even when Start fails.
  /// </summary>
  uint rng;int serial;float now,nextPlan;bool disposed;
  public event Action<EventRecord> Event;
  public int maxConcurrent=4;public float planningInterval=.5f;
  public IReadOnlyDictionary<string,ActorState> Actors=>actors;
  public int ActiveEpisodes=>plans.Count;
  public int ReservationCount=>reservations.Count;
  public string WorldRevision {get;private set;}
  public bool HasFact(string fact)=>facts.Contains(fact);
  /// <summary>
  /// A zero seed is replaced by 1. Each actor's initial energy is clamped to [0,1].
  /// </summary>
  public Director(EpisodeCatalog data,IActionExecutor actionExecutor,uint seed){catalog=data??throw new ArgumentNullException("data");executor=actionExecutor??throw new ArgumentNullException("actionExecutor");rng=seed==0?1:seed;WorldRevision=data.worldRevision;Validate(data);actors=data.actors.ToDictionary(a=>a.id,a=>new ActorState{profile=a,energy=Math.Max(0,Math.Min(1,a.initialEnergy))});foreach(var actor in actors.Keys)reservations.Define("actor:"+actor,1);foreach(var station in data.stations)reservations.Define("station:"+station.id,station.capacity);}
  public static void Validate(EpisodeCatalog data){
   if(data.actors==null||data.stations==null||data.templates==null)throw new ArgumentException("Missing catalog arrays");
   Unique(data.actors.Select(a=>a.id),"actor");Unique(data.stations.Select(o=>o.id),"station");Unique(data.templates.Select(t=>t.id),"template");
   foreach(var station in data.stations)if(station.capacity<1||station.verified&&string.IsNullOrEmpty(station.receipt))throw new ArgumentException("Station needs capacity and verification receipt: "+station.id);
   foreach(var t in data.templates){
    if(t.roles.Length<1||t.roles.Length>6||t.beats.Length<1||t.maxDuration<=0||t.cooldown<0||t.weight<=0)throw new ArgumentException("Invalid template limits: "+t.id);
    Unique(t.roles.Select(r=>r.id),"role");Unique(t.locations.Select(l=>l.id),"location");Unique(t.beats.Select(b=>b.id),"beat");
    // Layered topological check: each pass adds beats whose "after" ids are all seen. A pass that
    // adds nothing means the remaining beats form a cycle or depend on one. Every beat's fields
    // are rechecked on each pass.
    var seen=new HashSet<string>();while(seen.Count<t.beats.Length){int before=seen.Count;foreach(var b in t.beats){if(b.timeout<=0||string.IsNullOrEmpty(b.action)||!t.roles.Any(r=>r.id==b.role)||!t.locations.Any(l=>l.id==b.location)||b.after.Any(id=>!t.beats.Any(x=>x.id==id)))throw new ArgumentException("Invalid beat: "+t.id+"/"+b.id);if(b.after.All(seen.Contains))seen.Add(b.id);}if(before==seen.Count)throw new ArgumentException("Cyclic beat graph: "+t.id);}
    foreach(var l in t.locations)if(l.slots<1||string.IsNullOrEmpty(l.capability))throw new ArgumentException("Invalid location: "+t.id);
    // Two beats sharing a role must be ordered, directly or transitively, so one actor never runs
    // two beats at once.
    foreach(var b in t.beats)foreach(var other in t.beats.Where(x=>x!=b&&x.role==b.role))if(!Depends(t,b,other.id,new HashSet<string>())&&!Depends(t,other,b.id,new HashSet<string>()))throw new ArgumentException("Unordered beats for same role: "+t.id);
   }
  }
  /// <summary>
  /// Depth-first search up the "after" chain, with seen cutting off revisits. Example: with B after
  /// A and C after B, Depends(C, "A") fails on C.after, recurses into B and finds A.
  /// </summary>
  static bool Depends(EpisodeTemplate t,Beat b,string id,HashSet<string> seen){if(!seen.Add(b.id))return false;return b.after.Contains(id)||b.after.Any(parent=>Depends(t,t.beats.First(x=>x.id==parent),id,seen));}
  static void Unique(IEnumerable<string> values,string kind){var all=values.ToArray();if(all.Any(string.IsNullOrEmpty)||all.Distinct().Count()!=all.Length)throw new ArgumentException("Invalid/duplicate "+kind+" ID");}
  /// <summary>
  /// Xorshift32 with shifts 13, 17 and 5. The low 24 bits divided by 2^24 give a value in [0,1).
  /// </summary>
  float Random01(){rng^=rng<<13;rng^=rng>>17;rng^=rng<<5;return (rng&0xffffff)/16777216f;}
  public void Tick(float time){
   if(disposed)return;
   if(time<now)throw new ArgumentException("Clock must be monotonic");
   float dt=time-now;now=time;
   // Only idle actors recover energy, 0.008 per time unit. Example: dt = 10 gives +0.08, capped at
   // 1.
   foreach(var a in actors.Values)if(a.episodeId==null)a.energy=Math.Min(1,a.energy+dt*.008f);
   // Plans are iterated over a snapshot because Finish removes them from the dictionary.
   foreach(var p in plans.Values.ToArray())Advance(p);
   if(now<nextPlan)return;nextPlan=now+planningInterval;
   int capacity=Math.Max(0,maxConcurrent-plans.Count);
   // Candidates are recomputed after each Start because it changes reservations and actor state.
   // Example: scores 1 and 3 give total 4; a draw of 0.5 gives choice 2, which leaves 1 after the
   // first and -2 after the second, so the second is chosen. The last candidate is the fallback
   // for float rounding.
   for(int n=0;n<capacity;n++){var candidates=Candidates();if(candidates.Count==0)break;float total=candidates.Sum(c=>c.score),choice=Random01()*total;var selected=candidates[candidates.Count-1];foreach(var c in candidates){choice-=c.score;if(choice<=0){selected=c;break;}}Start(selected);}
  }
  bool BindActors(EpisodeTemplate template,RoleSlot[] roles,int index,Dictionary<string,ActorState> bound){
   if(index==roles.Length)return true;var role=roles[index];
   // Backtracking search. Candidates are actors not already bound and past this template's
   // cooldown, ordered by fewest successes, then ordinal id, so results are deterministic. A
   // failed deeper binding is undone before the next actor is tried.
   foreach(var actor in actors.Values.Where(a=>Matches(a,role)&&!bound.Values.Contains(a)&&(!a.cooldowns.TryGetValue(template.id,out float cool)||cool<=now)).OrderBy(a=>a.successes).ThenBy(a=>a.profile.id,StringComparer.Ordinal)){bound[role.id]=actor;if(BindActors(template,roles,index+1,bound))return true;bound.Remove(role.id);}return false;
  }
  bool BindLocations(EpisodeTemplate t,int index,Dictionary<string,StationSpec> bound){
   if(index==t.locations.Length)return true;var l=t.locations[index];
   // After the per-location check, the slots of every location bound so far to the same station
   // are summed and rechecked. Example: two locations needing 2 slots each on one station ask for
   // 4 at once.
   foreach(var s in catalog.stations.Where(s=>s.verified&&s.capabilities.Contains(l.capability)&&reservations.Available("station:"+s.id,l.slots)).OrderBy(s=>s.id,StringComparer.Ordinal)){bound[l.id]=s;if(reservations.Available("station:"+s.id,t.locations.Take(index+1).Where(x=>bound[x.id].id==s.id).Sum(x=>x.slots))&&BindLocations(t,index+1,bound))return true;bound.Remove(l.id);}return false;
  }
  void Start(Candidate candidate){
   string id="episode-"+(++serial);var plan=new Plan{id=id,candidate=candidate,deadline=now+candidate.template.maxDuration};
   // If the claims cannot be acquired, the plan is dropped unregistered, and the serial number
   // stays consumed.
   if(!reservations.TryAcquire(id,candidate.claims,plan.deadline))return;
   // Each actor keeps only its last four template ids.
   plans[id]=plan;foreach(var actor in candidate.actors.Values){actor.episodeId=id;actor.recent.Enqueue(candidate.template.id);while(actor.recent.Count>4)actor.recent.Dequeue();}
   Emit("episode-start",plan,"","","",candidate.template.id);
  }
  /// <summary>
  /// A beat's slot index is its role's position among the template roles that have any beat at this
  /// beat's station. Example: roles A, B and C, where only A and C use station S; a beat by C gets
  /// index 1. If the index is out of range, the result is 0.
  /// </summary>
  int SlotFor(Plan p,Beat beat){var slots=reservations.Slots(p.id,"station:"+p.candidate.locations[beat.location].id);int index=Array.IndexOf(p.candidate.template.roles.Where(role=>p.candidate.template.beats.Any(b=>b.role==role.id&&p.candidate.locations[b.location].id==p.candidate.locations[beat.location].id)).Select(r=>r.id).ToArray(),beat.role);return index>=0&&index<slots.Length?slots[index]:0;}
  /// <summary>
  /// Replaces "{roleId}" placeholders with the bound actor ids, so facts become actor-specific.
  /// </summary>
  string Resolve(string fact,Candidate c){foreach(var item in c.actors)fact=fact.Replace("{"+item.Key+"}",item.Value.profile.id);return fact;}
  void Advance(Plan p){
   foreach(var running in p.running.Values.ToArray())
    if(running.result==null&&now>=running.deadline){RequestAbort(p,"action-timeout:"+running.beat.id);return;}
    else if(running.result!=null){
     if(running.result.status!=ActionStatus.Succeeded){RequestAbort(p,"executor-failed:"+running.result.reason);return;}
     // A restoring beat adds 0.2 energy, capped at 1. Any other beat subtracts its cost, floored
     // at 0.
     p.running.Remove(running.beat.id);p.done.Add(running.beat.id);var actor=p.candidate.actors[running.beat.role];actor.energy=running.beat.restoreEnergy?Math.Min(1,actor.energy+.2f):Math.Max(0,actor.energy-running.beat.energyCost);foreach(var effect in running.beat.effects)facts.Add(Resolve(effect,p.candidate));Emit("action-success",p,actor.profile.id,running.beat.action,p.candidate.locations[running.beat.location].id);
    }
   // A deferred abort is retried on every tick until no uncancellable action remains outstanding.
   if(p.abortPending){RequestAbort(p,p.abortReason);return;}if(now>=p.deadline){RequestAbort(p,"episode-lease-expired");return;}
   if(p.done.Count==p.candidate.template.beats.Length){Finish(p,true,"completed");return;}
   var ready=p.candidate.template.beats.Where(b=>!p.done.Contains(b.id)&&!p.running.ContainsKey(b.id)&&b.after.All(p.done.Contains)&&b.requires.All(f=>facts.Contains(Resolve(f,p.candidate)))).ToArray();
   // All ready beats are checked before any starts, so a capability failure never leaves some
   // beats begun.
   foreach(var beat in ready){string reason;if(!executor.CanExecute(p.candidate.actors[beat.role].profile.id,beat.action,p.candidate.locations[beat.location].id,out reason)){RequestAbort(p,"capability-changed:"+reason);return;}}
   foreach(var beat in ready){
    var actor=p.candidate.actors[beat.role];string token=p.id+"/"+beat.id;var running=new RunningBeat{beat=beat,token=token,deadline=Math.Min(p.deadline,now+beat.timeout)};p.running[beat.id]=running;
    var request=new ActionRequest{token=token,episodeId=p.id,actorId=actor.profile.id,actionId=beat.action,stationId=p.candidate.locations[beat.location].id,worldRevision=WorldRevision,deadline=running.deadline,slotIndex=SlotFor(p,beat)};
    Emit("action-start",p,request.actorId,beat.action,request.stationId);
    // The callback ignores stale reports: the plan must still exist, the same token must be
    // running with no result yet, and the status must be final. A throwing Begin becomes a failed
    // result, handled on the next tick.
    try{executor.Begin(request,result=>{if(plans.TryGetValue(p.id,out var current)&&current.running.TryGetValue(beat.id,out var rr)&&rr.token==token&&rr.result==null&&result!=null&&result.status!=ActionStatus.Pending)rr.result=result;});}catch(Exception e){running.result=new ActionResult(ActionStatus.Failed,"begin-exception:"+e.GetType().Name);}
   }
   // Nothing is runnable and nothing is pending, so required facts or predecessors can never be
   // satisfied by this plan.
   if(ready.Length==0&&p.running.Count==0)RequestAbort(p,"unreachable-prerequisite");
  }
  public void HoldActor(string id){if(actors.ContainsKey(id))producerHeld.Add(id);}
  public void ReleaseActor(string id)=>producerHeld.Remove(id);
  public bool TryReserveCommand(string commandId,string[] ids,string stationId,float deadline){
   // Duplicates are rejected before ToDictionary, which would throw on a repeated key. An empty
   // array passes and claims zero station slots.
   if(ids.Any(id=>!actors.ContainsKey(id)||actors[id].episodeId!=null)||ids.Distinct().Count()!=ids.Length)return false;
   var claims=ids.ToDictionary(id=>"actor:"+id,id=>1);claims["station:"+stationId]=ids.Length;
   return reservations.TryAcquire(commandId,claims,deadline);
  }
  public int[] CommandSlots(string commandId,string stationId)=>reservations.Slots(commandId,"station:"+stationId);
  public void ReleaseCommand(string commandId)=>reservations.Release(commandId);
  /// <summary>
  /// Returns true even when the abort is only deferred.
  /// </summary>
  public bool InterruptActor(string actorId,string reason){if(!actors.TryGetValue(actorId,out var a)||a.episodeId==null)return false;RequestAbort(plans[a.episodeId],"interrupted:"+reason);return true;}
  /// <summary>
  /// If any outstanding action cannot be cancelled, the plan stays registered with abortPending
  /// set. Otherwise every outstanding action is cancelled and the plan finishes as failed.
  /// </summary>
  void RequestAbort(Plan p,string reason){p.abortPending=true;p.abortReason=reason;if(p.running.Values.Any(r=>r.result==null&&!executor.CanCancel(r.token))){Emit("cancel-deferred",p,"","","",reason);return;}foreach(var r in p.running.Values.Where(r=>r.result==null).ToArray())executor.Cancel(r.token,reason);Finish(p,false,reason);}
  /// <summary>
  /// Actors become idle but are marked eligible only after 1 time unit on success or 3 on failure.
  /// </summary>
  void Finish(Plan p,bool success,string reason){plans.Remove(p.id);reservations.Release(p.id);foreach(var actor in p.candidate.actors.Values){actor.episodeId=null;actor.nextEligible=now+(success?1:3);actor.cooldowns[p.candidate.template.id]=now+p.candidate.template.cooldown;if(success)actor.successes++;else actor.failures++;}if(!success)failureBackoff[p.candidate.template.id]=now+5;Emit(success?"episode-success":"episode-abort",p,"","","",reason);}
  /// <summary>
  /// Later requests carry the new revision. Current plans are aborted over a snapshot because
  /// Finish mutates the dictionary.
  /// </summary>
  public void InvalidateWorld(string revision){WorldRevision=revision;foreach(var plan in plans.Values.ToArray())RequestAbort(plan,"world-revision-changed");}
  void Emit(string kind,Plan p,string actor="",string action="",string target="",string reason=""){Event?.Invoke(new EventRecord{time=now,kind=kind,episode=p.id,actor=actor,action=action,target=target,reason=reason});}
  /// <summary>
  /// Idempotent. Outstanding actions are cancelled without asking CanCancel, and every plan
  /// finishes as failed. After this, Tick does nothing.
  /// </summary>
  public void Dispose(){if(disposed)return;disposed=true;foreach(var plan in plans.Values.ToArray()){foreach(var r in plan.running.Values.Where(r=>r.result==null))executor.Cancel(r.token,"director-disabled");Finish(plan,false,"director-disabled");}}
 }
}
