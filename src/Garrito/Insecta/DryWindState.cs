using System; using System.Collections.Generic;
namespace Garrito.Insecta {
// The Dry Wind district as data: stocks, flags, agents, the causal ledger and the water debts.
[Serializable] public sealed class WindState {
public List<WindAgent> agents=new List<WindAgent>(); public List<WindEvent> events=new List<WindEvent>(); public List<WindDebt> debts=new List<WindDebt>();
public int turn,stage,activeCycles,materialD=4,materialUsed,trials,repairCargo,U=8,M=12,R=6,F=4,C=40,Z,consumed,unmet,restoredSupply;
public bool powered=true,redirected,sealedPassage,restricted,securitySupport,repairPlan,bypassInstalled;
public string nodeEvent,restrictionEvent,repairSource,lastWaterEvent,policy="",removed;
}
[Serializable] public sealed class WindAgent {
public string id,name,body,place,previous,lastAction,intention; public int capacity,acted=-1,checks,cargo; public bool available=true,visitedRefuge,reportDelivered,measured,marketPermission,supported;
public List<WindBelief> beliefs=new List<WindBelief>();
}
[Serializable] public sealed class WindBelief { public string claim,source; public int confidence; }
[Serializable] public sealed class WindEvent { public string id,actor,kind,place,description,reason,alternatives; public int turn; public List<string> parents=new List<string>(); }
[Serializable] public sealed class WindDebt { public string debtor,creditor,reason,source; public int amount; }
public sealed partial class DryWindSimulation {
int water; // TotalWater when the simulation was made: every later turn must keep it
// The invariants a turn keeps: no stock or cargo below zero, every agent on a site, and the water of the start conserved.
void Validate(){
 if(S.U<0||S.M<0||S.R<0||S.F<0||S.C<0||S.Z<0||S.materialD<0||S.agents.Exists(a=>a.cargo<0))throw new InvalidOperationException("Negative stock at turn "+S.turn);
 var off=S.agents.Find(a=>Array.IndexOf(Sites,a.place)<0);if(off!=null)throw new InvalidOperationException(off.name+" is off the map at "+off.place);
 if(TotalWater!=water)throw new InvalidOperationException("Water not conserved: "+TotalWater+" != "+water);}
} }
