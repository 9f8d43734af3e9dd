/*
 * Runs a scripted verification suite against the living simulation and the third-route scenario
 * runtime, records PASS/PARTIAL/FAIL checks, and writes JSON, CSV and text evidence files into the
 * app's output folder. Run drives the nested coroutines of Runner.Suite one step at a time and
 * calls Finish exactly once, after they complete or throw. Suite runs scenarios A, B and C from
 * fresh fixtures, forks run A at its first TR2 stage into D0 and D1, and then compares the stored
 * initial snapshots, final snapshots and living states. It then replays A for determinism and
 * tests save/load round trips, truncated or malformed input, and forged snapshots. Runner's shared
 * fields (active run, runtime, frame counter, stored snapshots) must be filled in this order,
 * because later checks read what earlier runs stored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace Garrito.Insecta.Integration
{
    /// <summary>
    /// Entry point and serializable report types. Each nested class is a plain JsonUtility
    /// container written to disk.
    /// </summary>
    public static class CharacterSpineVerifier
    {
        /// <summary>
        /// Unity coroutines do not step into an IEnumerator that is yielded from inside another
        /// one, so this loop does it by hand with a stack. Each IEnumerator yielded by the top
        /// enumerator is pushed and stepped next. Any other value, such as the null from Steps, is
        /// passed out to Unity. An exhausted enumerator is popped so its parent resumes. For
        /// example, RunScenario yields Steps(Horizon): Steps is pushed, its nulls go to Unity every
        /// 100 ticks, and when it ends RunScenario continues to End().
        /// </summary>
        public static IEnumerator Run(BodyIntegrationApp app)
        {
            var runner = new Runner(app);
            var stack = new Stack<IEnumerator>();
            stack.Push(runner.Execute());
            Exception error = null;
            while (stack.Count > 0)
            {
                var advanced = false;
                object current = null;
                try
                {
                    // MoveNext and Current are read inside try because C# forbids yield return
                    // inside a try block that has a catch. The exception is stored here and
                    // handled outside.
                    advanced = stack.Peek().MoveNext();
                    if (advanced) current = stack.Peek().Current;
                }
                catch (Exception exception) { error = exception; }
                // The first exception stops the whole suite. Enumerators still on the stack are
                // abandoned, and the exception is passed to Finish as a FAIL check.
                if (error != null) break;
                if (!advanced) stack.Pop();
                else if (current is IEnumerator child) stack.Push(child);
                else yield return current;
            }
            // Reached both on normal completion (error is null) and after an exception, so the
            // report files are written in either case.
            runner.Finish(error);
        }
        /// <summary>
        /// One recorded check. status is "PASS", "FAIL" or "PARTIAL", as chosen by Runner.CheckIt.
        /// </summary>
        [Serializable] public sealed class Check { public string name, status, detail; }
        /// <summary>
        /// Per-run measurements. The counters are incremented tick by tick in Tick, and the hashes,
        /// totals and final status are filled in by End.
        /// </summary>
        [Serializable] public sealed class RunEvidence
        {
            public string run, status, initialHash, finalHash, pathHash, materialHash;
            public int ticks, events, decisions, playerEvents, delivered, failedMessages, pendingMessages, activeAgents, stageMutations, remoteMessages, remoteActions, discontinuities;
            public float time, maxStep, maxResourceError;
            public List<string> stages = new List<string>(), examples = new List<string>();
        }
        /// <summary>
        /// Top-level report. verdict stays "PENDING" until Finish derives it from the tests list.
        /// </summary>
        [Serializable] public sealed class Report
        {
            public string build = "INSECTA CHARACTER SPINES v16", verdict = "PENDING", scope = "Independent bounded profile/story test; absent natural behavioural proofs are PARTIAL, integrity/ownership failures FAIL.";
            public List<Check> tests = new List<Check>();
            public List<RunEvidence> runs = new List<RunEvidence>();
        }
        /// <summary>
        /// Wrapper object so JsonUtility can serialize the event list, which it cannot do for a
        /// bare top-level List.
        /// </summary>
        [Serializable] public sealed class Ledger { public List<LivingEvent> events; }
        /// <summary>
        /// Copy of the runtime's carry data taken when a run enters a new stage, with the
        /// living-state time at that moment.
        /// </summary>
        [Serializable] public sealed class StageCopy { public string stage, carry; public float time; }
        [Serializable] public sealed class Stages { public List<StageCopy> stages = new List<StageCopy>(); }
        /// <summary>
        /// Holds all state for one suite execution. Fixture resets the world and runtime, Start
        /// opens a RunEvidence record, Tick advances and measures, and End closes the record. The
        /// comparison methods then read the dictionaries below, keyed by run name ("A", "B", "C",
        /// "D0", "D1").
        /// </summary>
        sealed class Runner
        {
            readonly BodyIntegrationApp app;
            ThirdRouteRuntime runtime;
            readonly Report report = new Report();
            /// <summary>
            /// initials holds each run's starting snapshot JSON, set in Start. finals holds each
            /// run's final runtime.SaveJson(), set in End.
            /// </summary>
            readonly Dictionary<string, string> initials = new Dictionary<string, string>(), finals = new Dictionary<string, string>();
            /// <summary>
            /// Independent copies of each run's final living state. They are made by a JSON round
            /// trip in End, so later fixtures that reuse app.Living do not change them.
            /// </summary>
            readonly Dictionary<string, LivingState> lives = new Dictionary<string, LivingState>();
            readonly Dictionary<string, Stages> stageCopies = new Dictionary<string, Stages>();
            /// <summary>
            /// The run currently being measured. Tick and CaptureStage write into it, so Start must
            /// be called before any Tick.
            /// </summary>
            RunEvidence active;
            /// <summary>
            /// frozen is the first fixture's FrozenT0 string, and every later fixture is compared
            /// with it. historyFork is the runtime snapshot taken in run A on its first tick in a
            /// TR2 stage. It stays null if A never reaches TR2.
            /// </summary>
            string frozen, historyFork;
            /// <summary>
            /// Counts ticks since the last yield, across Steps and the Persistence loop, so control
            /// returns to Unity once per 100 ticks.
            /// </summary>
            int frame;
            /// <summary>
            /// Fixed step length. Every tick advances World, Living and the runtime by the same .02
            /// s, which keeps runs comparable byte for byte.
            /// </summary>
            const float Dt = .02f;
            /// <summary>
            /// Ticks per full scenario run: 9000 × .02 s = 180 s of simulated time.
            /// </summary>
            const int Horizon = 9000;
            public Runner(BodyIntegrationApp app) { this.app = app; }
            /// <summary>
            /// behavioural = true marks checks that depend on behaviour arising in the simulation.
            /// Such a check fails as PARTIAL, not FAIL, so the verdict in Finish only becomes FAIL
            /// from checks where behavioural is false.
            /// </summary>
            void CheckIt(string name, bool pass, string detail, bool behavioural = false)
            { var s = pass ? "PASS" : behavioural ? "PARTIAL" : "FAIL"; report.tests.Add(new Check{ name = name, status = s, detail = detail }); Debug.Log("CHARACTER_VERIFY "+s+" "+name+" "+detail); }
            void Write(string file, string value) { File.WriteAllText(Path.Combine(app.Output,file), value); }
            static string Hash(string value) { return ScenarioRuntime.Hash(value); }
            /// <summary>
            /// Rebuilds the living world and a new ThirdRouteRuntime from it, restarts the runtime
            /// under the given variant name, and starts a new evidence record named after the
            /// variant.
            /// </summary>
            void Fixture(string variant)
            {
                app.BeginLivingFixture(); app.Verifying = true;
                runtime = new ThirdRouteRuntime(app.World, app.Zone, app.Living);
                // The first fixture of the suite stores the frozen T0 string. Every later fixture,
                // including repeats of "A", adds a check that its own T0 equals that first one.
                if (frozen == null) { frozen = runtime.FrozenT0; Write("character-frozen-T0.json", frozen); }
                else CheckIt(variant+"_frozen_T0", frozen == runtime.FrozenT0, "All input state including RNG reproduced exactly");
                // Restart must come before Start, because Start records InitialSnapshotJson as
                // this run's initial state and hashes it.
                runtime.Restart(variant); Start(variant, runtime.InitialSnapshotJson);
            }
            /// <summary>
            /// Opens a new RunEvidence, stores the initial JSON under the run name, and records the
            /// starting stage. Calling it again with an existing name replaces that run's entries.
            /// </summary>
            void Start(string name, string initial)
            {
                active = new RunEvidence{ run = name }; initials[name] = initial; active.initialHash = Hash(initial);
                stageCopies[name] = new Stages(); CaptureStage();
                Write("character-"+name+"-initial.json", initial);
            }
            /// <summary>
            /// Appends a stage copy only when the runtime's stageId differs from the last one
            /// recorded. Many ticks in the same stage add nothing, so each stage appears once per
            /// consecutive stretch.
            /// </summary>
            void CaptureStage()
            {
                var list = stageCopies[active.run].stages;
                if (list.Count == 0 || list[list.Count-1].stage != runtime.State.stageId)
                { list.Add(new StageCopy{ stage = runtime.State.stageId, time = app.Living.State.time, carry = JsonUtility.ToJson(runtime.CaptureCarry()) }); active.stages.Add(runtime.State.stageId); }
            }
            /// <summary>
            /// Sums every place water can be: world reservoir and drained amount, refuge, player,
            /// consumed, and each agent's carried water. Tick compares this sum with
            /// state.initialWater to measure conservation error.
            /// </summary>
            float Account() { var a=app.Living.State; return app.World.Reservoir + app.World.Drained + a.refugeWater + a.playerWater + a.consumed + a.agents.Sum(x=>x.water); }
            /// <summary>
            /// Advances one .02 s step, then audits the step. Agent positions are stored first so
            /// each agent's movement in this step can be measured. Events from index first onward
            /// are the ones added during this step.
            /// </summary>
            void Tick()
            {
                var state=app.Living.State; var old=state.agents.ToDictionary(a=>a.id,a=>a.position); int first=state.events.Count;
                // Agents are serialized to JSON after World and Living tick but before
                // runtime.Tick. Any difference afterwards means the scenario runtime itself
                // changed agent data, and each such tick counts as one stageMutation.
                app.World.Tick(Dt); app.Living.Tick(Dt); var motionBefore = string.Join("|", state.agents.Select(JsonUtility.ToJson)); runtime.Tick(Dt); if (motionBefore != string.Join("|", state.agents.Select(JsonUtility.ToJson))) active.stageMutations++;
                // maxResourceError keeps the worst absolute drift of Account() from initialWater
                // over the whole run. End fails the run if it reaches .0002.
                active.ticks++; frame++; active.maxResourceError=Mathf.Max(active.maxResourceError,Mathf.Abs(Account()-state.initialWater));
                // A per-tick move over .018 units counts as a discontinuity, and so does a NaN or
                // infinite distance. At .02 s per tick, that limit is a speed of .9 units per
                // second.
                foreach(var a in state.agents){ var d=Vector3.Distance(a.position,old[a.id]); active.maxStep=Mathf.Max(active.maxStep,d); if(float.IsNaN(d)||float.IsInfinity(d)||d>.018f)active.discontinuities++; }
                foreach(var e in state.events.Skip(first))
                {
                    // A received message is counted as remote unless all of these hold: its
                    // message record, receiver and sender can be found; the two are within 1.38
                    // units with a clear segment between them; and the receive time is not earlier
                    // than the message's due time, with a .001 s allowance.
                    if(e.action=="MessageReceived"){var m=state.messages.FirstOrDefault(x=>e.detail.StartsWith(x.id+" ")); var r=state.agents.FirstOrDefault(a=>a.id==e.actor); var s=m==null?null:state.agents.FirstOrDefault(a=>a.id==m.sender); if(m==null||r==null||s==null||Vector3.Distance(r.position,s.position)>1.38f||!LivingNavigation.SegmentClear(r.position,s.position)||state.time+.001f<m.due)active.remoteMessages++;}
                    // Physical actions are tied to one fixed site each: pump, hub, checkpoint or
                    // refuge. An action counts as remote when its actor is missing, more than .27
                    // units from the site, or has no clear segment to it.
                    if(e.action=="CharacterInspectMap"||e.action=="CharacterTestInterface"){var p=state.agents.FirstOrDefault(a=>a.id==e.actor);Vector3?t=LivingNavigation.Pump;if(p==null||Vector3.Distance(p.position,t.Value)>.27f||!LivingNavigation.SegmentClear(p.position,t.Value))active.remoteActions++;}
                    if(e.action=="CharacterMarkRoute"||e.action=="CharacterCoordinate"){var p=state.agents.FirstOrDefault(a=>a.id==e.actor);Vector3?t=LivingNavigation.Hub;if(p==null||Vector3.Distance(p.position,t.Value)>.27f||!LivingNavigation.SegmentClear(p.position,t.Value))active.remoteActions++;}
                    if(e.action=="CharacterRestrictAccess"||e.action=="CharacterBypass"){var p=state.agents.FirstOrDefault(a=>a.id==e.actor);Vector3? t=LivingNavigation.Checkpoint;if(p==null||Vector3.Distance(p.position,t.Value)>.27f||!LivingNavigation.SegmentClear(p.position,t.Value))active.remoteActions++;}
                    if(e.action=="CharacterShelter"){var p=state.agents.FirstOrDefault(a=>a.id==e.actor);Vector3? t=LivingNavigation.Refuge;if(p==null||Vector3.Distance(p.position,t.Value)>.27f||!LivingNavigation.SegmentClear(p.position,t.Value))active.remoteActions++;}
                }
                CaptureStage();
                // Captured only once in the whole suite, and only during run A. Later "A" fixtures
                // find historyFork already set. The snapshot is taken at the end of the tick on
                // which the runtime first reports a stage starting with "TR2".
                if(active.run=="A"&&historyFork==null&&runtime.State.stageId.StartsWith("TR2",StringComparison.Ordinal)){historyFork=runtime.SaveJson();Write("character-D-frozen-TR2.json",historyFork);}
            }
            /// <summary>
            /// Runs count ticks and yields null whenever the shared frame counter reaches 100,
            /// resetting it.
            /// </summary>
            IEnumerator Steps(int count){ for(int i=0;i<count;i++){Tick(); if(frame>=100){frame=0;yield return null;}}}
            /// <summary>
            /// Checks the living event ledger in stored order. Ids must run consecutively as "e"
            /// plus a 7-digit number: the first event must be e0000001, the second e0000002, and so
            /// on. Times must never decrease. Every cause must name an event already seen, so a
            /// cause pointing at itself or at a later event fails.
            /// </summary>
            bool LedgerValid(LivingState state,out string detail)
            {
                var seen=new HashSet<string>(); float last=-1;
                foreach(var e in state.events)
                {
                    if(e.id!="e"+(seen.Count+1).ToString("D7")||e.time<last||e.causes==null||e.causes.Any(c=>!seen.Contains(c))){detail="Invalid provenance: "+e.id;return false;}
                    seen.Add(e.id); last=e.time;
                }
                detail=seen.Count+" ordered events, parents precede children"; return true;
            }
            /// <summary>
            /// Builds the sequence of decisions as "actor:firstWordOfDetail" joined by "|". Two
            /// runs compare equal only if the same actors made the same kinds of decision in the
            /// same order.
            /// </summary>
            static string DecisionPath(LivingState state)
            { return string.Join("|",state.events.Where(e=>e.action=="CharacterDecision").Select(e=>e.actor+":"+e.detail.Split(' ')[0])); }
            /// <summary>
            /// Builds a string of every agent's water, injury, beliefs and relationships, plus
            /// consumed, refuge and reservoir water. Floats use the "R" format so they round-trip
            /// exactly, and any difference in these values changes the string.
            /// </summary>
            static string Material(LivingState state)
            { return string.Join("|",state.agents.Select(a=>a.id+":"+a.water.ToString("R")+":"+a.injury.ToString("R")+":"+string.Join(";",a.beliefs.Select(b=>b.topic+":"+b.value.ToString("R")+":"+b.confidence.ToString("R")))+":"+string.Join(";",a.relationships.Select(r=>r.other+":"+r.trust.ToString("R")+":"+r.debt.ToString("R"))))) + "|" + state.consumed.ToString("R") + "|" + state.refugeWater.ToString("R") + "|" + state.world.reservoir.ToString("R"); }
            /// <summary>
            /// Closes the active run. It fills the summary counts, stores the final snapshot and a
            /// detached living-state copy for later comparisons, runs the per-run checks, and
            /// writes that run's evidence files.
            /// </summary>
            void End()
            {
                var living=app.Living.State; active.status=runtime.State.status; active.time=living.time; active.events=living.events.Count; active.decisions=living.events.Count(e=>e.action=="CharacterDecision"); active.playerEvents=living.events.Count(e=>e.actor=="player");
                active.activeAgents=living.events.Where(e=>e.action=="CharacterDecision").Select(e=>e.actor).Distinct().Count(); active.delivered=living.messages.Count(m=>m.status=="received"); active.failedMessages=living.messages.Count(m=>m.status=="failed"); active.pendingMessages=living.messages.Count(m=>m.status=="pending");
                // Must run before the next Fixture, because app.Living is reused and would
                // otherwise lose this run's end state.
                var final=runtime.SaveJson(); finals[active.run]=final; lives[active.run]=JsonUtility.FromJson<LivingState>(app.Living.SaveJson()); active.finalHash=Hash(final); active.pathHash=Hash(DecisionPath(living)); active.materialHash=Hash(Material(living));
                string ledger; CheckIt(active.run+"_causal_ledger",LedgerValid(living,out ledger),ledger);
                CheckIt(active.run+"_water_conserved",active.maxResourceError<.0002f,"maximum error="+active.maxResourceError.ToString("R"));
                CheckIt(active.run+"_one_body_finite_motion",active.discontinuities==0,"max per .02s step="+active.maxStep.ToString());
                CheckIt(active.run+"_local_voice",active.remoteMessages==0,"invalid local deliveries="+active.remoteMessages.ToString()); CheckIt(active.run+"_physical_actions_local",active.remoteActions==0,"Invalid remote physical actions="+active.remoteActions.ToString());
                CheckIt(active.run+"_scenario_not_agent_owner",active.stageMutations==0,"pressure runtime never changes agent JSON"); CheckIt(active.run+"_no_player_centrality",active.playerEvents==0&&active.activeAgents>=4,"player="+active.playerEvents.ToString()+" active autonomous actors="+active.activeAgents.ToString());
                // Passes only if some recorded stage starts with "TR8" and the runtime status is
                // "complete". Because it is behavioural, a story that does not finish gives
                // PARTIAL.
                CheckIt(active.run+"_complete_story",active.stages.Any(x=>x.StartsWith("TR8"))&&runtime.State.status=="complete","stages="+string.Join(",",active.stages)+" status="+active.status,true);
                // Expected remaining charge is 1 minus .1 per CharacterTestInterface event, with a
                // floor of 0. For example, 3 test events give .7, and 12 give 0. The runtime's
                // charge must match within .00001.
                float charge=Mathf.Max(0,1f-.1f*living.events.Count(e=>e.action=="CharacterTestInterface")); CheckIt(active.run+"_finite_interface_charge",Mathf.Abs(runtime.Context.interfaceCharge-charge)<.00001f,"Remaining charge="+runtime.Context.interfaceCharge.ToString("R")+" accounted finite test draws="+charge.ToString("R"));
                Write("character-"+active.run+"-final.json",final); Write("character-"+active.run+"-living-final.json",app.Living.SaveJson()); Write("character-"+active.run+"-ledger.json",JsonUtility.ToJson(new Ledger{ events = living.events },true));
                Write("character-"+active.run+"-scenario-ledger.json",JsonUtility.ToJson(runtime.State,true)); Write("character-"+active.run+"-stage-carry.json",JsonUtility.ToJson(stageCopies[active.run],true)); report.runs.Add(active);
            }
            /// <summary>
            /// Full standard run. Fixture starts the record, Steps(Horizon) is yielded so Run steps
            /// through it, and End closes the record.
            /// </summary>
            IEnumerator RunScenario(string name){Fixture(name);yield return Steps(Horizon);End();}
            /// <summary>
            /// Builds two runs from the TR2 snapshot of run A. D0 continues it unchanged. D1
            /// continues it after runtime.ForkEvidence(.25).
            /// </summary>
            IEnumerator HistoryFork()
            {
                CheckIt("D_early_TR2_snapshot_exists",historyFork!=null,"Snapshot captured before next Living tick after TR2 pressure activation",true);
                if(historyFork==null)yield break;
                // Isolate and revalidate the pristine early D-run snapshot before its later controlled score.
                Fixture("A"); bool verified=runtime.LoadJson(historyFork); CheckIt("D0_exact_fork_restore",verified&&runtime.SaveJson()==historyFork,"Unchanged original fork");
                // D0 starts from the restored fork's own JSON, so its initial hash matches the
                // captured snapshot.
                Start("D0",runtime.SaveJson());yield return Steps(Horizon);End();
                // A fresh fixture is loaded again for D1, so D1 does not start from D0's end
                // state.
                Fixture("A"); CheckIt("D1_exact_fork_restore",runtime.LoadJson(historyFork)&&runtime.SaveJson()==historyFork,"Same frozen early state and RNG");
                // To show that ForkEvidence changed only evidenceClarity, the forked snapshot's
                // clarity is copied back from the base snapshot and its checksum recomputed. The
                // result must then be byte-identical to the original fork JSON.
                bool changed=runtime.ForkEvidence(.25f); string forkJson=runtime.SaveJson(); var c=JsonUtility.FromJson<ThirdRouteSnapshot>(forkJson); var b=JsonUtility.FromJson<ThirdRouteSnapshot>(historyFork);
                // The only test delta is one physical cue-quality scalar, not facts/action/route.
                float inspected=c.context.evidenceClarity; c.context.evidenceClarity=b.context.evidenceClarity; c.checksum=ThirdRouteRuntime.SnapshotChecksum(c);
                // Also requires that ForkEvidence reported a change, and that the two clarity
                // values were exactly .25 and .9. D1 runs from forkJson, the real forked state,
                // not from the restored comparison copy.
                CheckIt("D_one_causal_scalar_only",changed&&inspected==.25f&&b.context.evidenceClarity==.9f&&JsonUtility.ToJson(c)==historyFork,"Only physical cue clarity .9 -> .25; no action or knowledge injected");Start("D1",forkJson);yield return Steps(Horizon);End();
            }
            /// <summary>
            /// Save and load checks on a fresh run A. It stops early at the first tick in stages
            /// TR3–TR6 while any message is still pending, or after Horizon ticks if that never
            /// happens.
            /// </summary>
            IEnumerator Persistence()
            {
                int budget = Horizon; Fixture("A"); bool selected=false;
                while(budget-- > 0)
                { Tick(); if((runtime.State.stageId.StartsWith("TR3")||runtime.State.stageId.StartsWith("TR4")||runtime.State.stageId.StartsWith("TR5")||runtime.State.stageId.StartsWith("TR6"))&&app.Living.State.messages.Any(m=>m.status=="pending")){selected=true;break;} if(frame>=100){frame=0;yield return null;} }
                var saved=runtime.SaveJson();Write("character-save-midrun.json",saved);CheckIt("mid_divergent_pending_fixture",selected,"stage="+runtime.State.stageId+" pending="+app.Living.State.messages.Count(m=>m.status=="pending"),true);
                // Control run: 400 ticks from the saved point without interruption.
                yield return Steps(400);var control=runtime.SaveJson();
                // Loads the mid-run save back over the advanced state. The save must reproduce
                // itself byte for byte.
                bool loaded=runtime.LoadJson(saved);CheckIt("save_exact_roundtrip",loaded&&runtime.SaveJson()==saved,"Full world/agent/profile/RNG/route/ledger envelope");
                // Running the same 400 ticks again from the reloaded state must reproduce the
                // control JSON exactly. That shows loading restored everything that affects later
                // ticks.
                yield return Steps(400);CheckIt("save_continuation_exact",runtime.SaveJson()==control,"400 fixed .02s ticks equal uninterrupted whole JSON");
                // Four bad inputs: a lone brace, an empty object, the first half of a valid
                // snapshot, and a valid snapshot whose version field is replaced with 999.
                string old=runtime.SaveJson(); string[] bad={"{","{}",old.Substring(0,old.Length/2),old.Replace("\"version\":16","\"version\":999")};
                // Each load must return false and leave SaveJson unchanged. The check name uses
                // the current test count, so each of the four gets a distinct name.
                for(int i=0;i<bad.Length;i++){bool ok=runtime.LoadJson(bad[i]);CheckIt("corrupt_atomic_"+report.tests.Count,!ok&&runtime.SaveJson()==old,"Malformed/version corrupted snapshot rejected without mutation");}
            }
            /// <summary>
            /// Runs on whatever state Persistence left loaded. Each forgery changes one part of
            /// that snapshot and then recomputes its checksum, so rejection must come from checks
            /// on the content, not from the checksum.
            /// </summary>
            void SemanticCorruption()
            {
                // Each forgery starts from a fresh copy of stable. If the runtime ever accepts a
                // forgery, stable is reloaded so the next forgery is tested against the same
                // state.
                string stable=runtime.SaveJson(); void Forge(string name,Action<ThirdRouteSnapshot> mutate){var s=JsonUtility.FromJson<ThirdRouteSnapshot>(stable);mutate(s);s.checksum=ThirdRouteRuntime.SnapshotChecksum(s);bool ok=runtime.LoadJson(JsonUtility.ToJson(s));CheckIt(name,!ok&&runtime.SaveJson()==stable,"Valid checksum semantic forgery; rejected="+(!ok)+" atomic="+(runtime.SaveJson()==stable));if(ok)runtime.LoadJson(stable);}
                Forge("forged_stage_atomic",s=>s.runtime.stageId="MISSING"); Forge("forged_context_stage_atomic",s=>s.context.stageId="MISSING");
                Forge("forged_resource_atomic",s=>{var l=JsonUtility.FromJson<LivingState>(s.livingJson);l.refugeWater++;s.livingJson=JsonUtility.ToJson(l);}); Forge("forged_charge_atomic",s=>s.context.interfaceCharge=2);
                Forge("forged_evidence_quality_atomic",s=>s.context.evidenceClarity=-1);
                Forge("forged_profile_version_atomic",s=>s.profileHash="untrusted-new-version"); Forge("forged_scenario_cause_atomic",s=>s.runtime.events[0].causes.Add("e9999999"));
                // When the convergence or decision list is empty, the forgery falls back to an
                // unknown stageId. Every forged snapshot is therefore still altered in some way.
                Forge("missing_convergence_atomic",s=>{ if(s.runtime.convergences.Count>0)s.runtime.convergences.RemoveAt(0); else s.runtime.stageId="MISSING"; }); Forge("forged_carry_atomic",s=>{ if(s.runtime.convergences.Count>0){var c=s.runtime.convergences[0];c.carryJson="{}";c.carryHash=Hash("{}");}else s.runtime.stageId="MISSING"; });
                Forge("forged_character_profile_reference",s=>s.context.characters[0].profileId="other-unversioned-profile"); Forge("forged_character_profile_version",s=>s.context.characters[0].profileVersion=999);
                Forge("forged_failure_memory",s=>s.context.characters[0].lastFailure="e0000001"); Forge("forged_decision_family",s=>{ if(s.context.decisions.Count>0)s.context.decisions[0].chosenFamily="invented"; else s.runtime.stageId="MISSING"; });
                Forge("forged_decision_component",s=>{ if(s.context.decisions.Count>0)s.context.decisions[0].candidates[0].history+=2; else s.runtime.stageId="MISSING"; });
            }
            /// <summary>
            /// Reads the stored initial snapshots of A, B and C, so it must run after those three
            /// scenarios. It undoes the single intended difference in B and in C and requires the
            /// rest to match A byte for byte.
            /// </summary>
            void Isolation()
            {
                var a=JsonUtility.FromJson<ThirdRouteSnapshot>(initials["A"]); var b=JsonUtility.FromJson<ThirdRouteSnapshot>(initials["B"]); var c=JsonUtility.FromJson<ThirdRouteSnapshot>(initials["C"]);
                // B must have every character marked neutral. Copying A's neutral flags back and
                // recomputing the checksum must then make B's JSON equal A's.
                bool allNeutral=b.context.characters.All(x=>x.neutral); foreach(var x in b.context.characters)x.neutral=a.context.characters.First(y=>y.agentId==x.agentId).neutral; b.checksum=ThirdRouteRuntime.SnapshotChecksum(b); CheckIt("B_exact_profile_ablation_only",allNeutral&&JsonUtility.ToJson(a)==JsonUtility.ToJson(b),"Normalize six neutral flags; all unrelated state, RNG, roles, body, knowledge byte-identical");
                // C must differ from A only in silex's authorityLegitimacy, .65 in A and .15 in C.
                // Restoring it and recomputing the checksum must make C equal A.
                var silex=c.context.characters.First(x=>x.agentId=="silex"); float old=a.context.characters.First(x=>x.agentId=="silex").authorityLegitimacy,changed=silex.authorityLegitimacy; silex.authorityLegitimacy=old; c.checksum=ThirdRouteRuntime.SnapshotChecksum(c); CheckIt("C_exact_one_character_scalar",old==.65f&&changed==.15f&&JsonUtility.ToJson(a)==JsonUtility.ToJson(c),"Silex context authorityLegitimacy .65 -> .15 only; unchanged profile/knowledge/world");
            }
            /// <summary>
            /// A decision counts as facing the shared hazard when one of its attended evidence
            /// strings starts with "route-hazard=1@".
            /// </summary>
            bool Shared(CharacterDecisionTrace d){return d.attendedEvidence.Any(e=>e.StartsWith("route-hazard=1@",StringComparison.Ordinal));}
            ThirdRouteSnapshot Final(string name){return JsonUtility.FromJson<ThirdRouteSnapshot>(finals[name]);}
            /// <summary>
            /// Parses "TR&lt;n&gt;" into n, for example "TR6" gives 6. A null value, a missing
            /// prefix, or a suffix that is not a number gives -1.
            /// </summary>
            static int StageNumber(string value){ int n; return value!=null&&value.StartsWith("TR")&&int.TryParse(value.Substring(2),out n)?n:-1; }
            /// <summary>
            /// Depth-first walk backwards through causes from id. It returns true if ancestor is
            /// reached. Each id is expanded once, and ids that are not in the ledger are not
            /// expanded.
            /// </summary>
            static bool Reaches(LivingState state, string id, string ancestor)
            {
                var events=state.events.ToDictionary(e=>e.id);var seen=new HashSet<string>();var stack=new Stack<string>();stack.Push(id);while(stack.Count>0){var x=stack.Pop();if(x==ancestor)return true;if(seen.Add(x)&&events.ContainsKey(x))foreach(var c in events[x].causes)stack.Push(c);}return false;
            }
            /// <summary>
            /// Compares the final decision traces of A, B and C. The behavioural checks here give
            /// PARTIAL, not FAIL, when the behaviour is not observed.
            /// </summary>
            void Behaviour()
            {
                // sharedA is the stage in run A where all six agents made hazard-facing decisions.
                // If several stages qualify, it is the one where the agents' first framings are
                // most varied.
                var a=Final("A"); var b=Final("B"); var c=Final("C");
                // Actual shared evidence, not “same stage”: six independent roles represent the same T1 gap.
                var sharedA=a.context.decisions.Where(Shared).GroupBy(d=>d.stageId).Where(g=>g.Select(x=>x.agentId).Distinct().Count()==6).OrderByDescending(g=>g.GroupBy(x=>x.agentId).Select(x=>x.First().framing).Distinct().Count()).FirstOrDefault();
                // Framings count only each agent's first decision in the stage. Strategies use the
                // best one-family-per-agent assignment, so six agents sharing one family give 1,
                // not 6.
                int framings=sharedA==null?0:sharedA.GroupBy(d=>d.agentId).Select(g=>g.First().framing).Distinct().Count(); int strategies=sharedA==null?0:MaximumDistinctStrategies(sharedA.ToList());
                CheckIt("shared_pressure_four_framings",framings>=4,"Same stage="+(sharedA==null?"none":sharedA.Key)+" all six observed closure; first shared decision per actor framing count="+framings,true);
                // A one-per-actor metric would be 6 even under identical strategies; score best distinct labels.
                CheckIt("shared_pressure_four_strategy_families",strategies>=4,"Maximum distinct actor/family assignment="+strategies+" across actual choices in shared pressure stage",true);
                // Requires both a different decision path between A and B and at least one
                // agent/stage pair whose framing or chosen family differs between the two runs.
                CheckIt("profiles_change_measured_behaviour",DecisionPath(lives["A"])!=DecisionPath(lives["B"])&&a.context.decisions.Any(d=>{var other=b.context.decisions.FirstOrDefault(x=>x.agentId==d.agentId&&x.stageId==d.stageId);return other!=null&&(other.framing!=d.framing||other.chosenFamily!=d.chosenFamily);}),"Actual A/B decision paths and frame/family traces differ",true);
                // Silex's family:action sequences in A and C. These are compared as whole strings.
                var seq=a.context.decisions.Where(d=>d.agentId=="silex").Select(d=>d.chosenFamily+":"+d.chosenAction).ToList(); var seqC=c.context.decisions.Where(d=>d.agentId=="silex").Select(d=>d.chosenFamily+":"+d.chosenAction).ToList();
                CheckIt("C_same_character_context_changes_choices",string.Join("|",seq)!=string.Join("|",seqC),"Silex A/C choice sequence differs with unchanged profile; exactscalarisolation separate",true);
                // reversal looks for a chosen candidate with negative friction and positive
                // history where removing the history lets another candidate win. For example, a
                // score of 1.0 with history .3 drops to .7, and a rival at .8 beats .7001.
                // revision looks for a failure by the same agent whose history record has cost > 0
                // and a family different from a later choice. A ResourceTransfer by that agent, at
                // or before the failure, must share a cause with it.
                CharacterDecisionTrace reversal=null,revision=null;LivingEvent rev=null;
                foreach(var d in a.context.decisions)
                {
                    var chosen=d.candidates.Find(x=>x.action==d.chosenAction);if(chosen==null||chosen.friction>=0||chosen.history<=0||chosen.historySources.Count==0)continue;
                    float without=chosen.score-chosen.history;
                    bool reverses=d.candidates.Any(x=>x.action!=chosen.action&&x.score>without+.0001f);
                    // All history sources must be events in A's ledger that happened strictly
                    // before the decision.
                    bool earlyMemory=chosen.historySources.All(id=>lives["A"].events.Any(e=>e.id==id&&e.time<d.time));
                    if(reverses&&earlyMemory){reversal=d;break;}
                }
                CheckIt("observed_high_friction_context_override",reversal!=null,reversal==null?"No naturally observed scored high-friction reversal; do not tune profiles to manufacture one":JsonUtility.ToJson(reversal),true);
                if(reversal!=null)Write("character-override-evidence.json",JsonUtility.ToJson(reversal,true));
                // Consume the strategy's spent finite resource, then a later different-family decision/action.
                foreach(var d in a.context.decisions){foreach(var x in d.candidates.Where(x=>Mathf.Abs(x.history)>.0001f&&!string.IsNullOrEmpty(x.historySource))){var fail=lives["A"].events.Find(e=>e.id==x.historySource&&e.action=="CharacterActionFailed"&&e.actor==d.agentId&&e.time<d.time);if(fail==null)continue;var record=a.context.characters.Find(y=>y.agentId==d.agentId).history.Find(h=>h.eventId==fail.id);if(record!=null&&record.cost>0&&d.chosenFamily!=record.family&&lives["A"].events.Any(e=>e.action=="ResourceTransfer"&&e.actor==d.agentId&&e.time<=fail.time&&e.causes.Any(cause=>fail.causes.Contains(cause)))){revision=d;rev=fail;break;}} if(revision!=null)break;}
                // rev is read only when revision is non-null, because both are set together.
                CheckIt("failure_revises_later_strategy",revision!=null,revision==null?"No measured finite-cost failure-linked different-family decision":rev.id+" ("+"positive spent resource in strategy memory and same-action transfer ledger"+") -> "+revision.eventId+" -> "+revision.chosenFamily,true);
                if(revision!=null)Write("character-failure-revision.json",JsonUtility.ToJson(revision,true));
                // Each score must equal the sum of its eight components within .0001. Each
                // decision needs at least two candidates and must contain its chosen action. With
                // no decisions at all, the check fails.
                CheckIt("bounded_candidate_score_integrity",a.context.decisions.Count>0&&a.context.decisions.All(d=>d.candidates.Count>1&&d.candidates.Any(x=>x.action==d.chosenAction)&&d.candidates.All(x=>Mathf.Abs(x.score-(x.basis+x.prior+x.friction+x.relationship+x.history+x.physical+x.commitment+x.noise))<.0001f)),"Every recorded score is decomposed; chosen action belongs to bounded candidate set");
                // D0 and D1 are written only if HistoryFork produced them.
                foreach(var name in new[]{"A","B","C","D0","D1"}) if(finals.ContainsKey(name)){var s=Final(name);Write("character-"+name+"-decision-traces.json",JsonUtility.ToJson(s.context,true));}
                Write("character-shared-pressure.json",sharedA==null?"{}":JsonUtility.ToJson(new DecisionList{decisions=sharedA.ToList()},true));
                if(sharedA!=null)Write("character-first-shared-framings.json",JsonUtility.ToJson(new DecisionList{decisions=sharedA.GroupBy(d=>d.agentId).Select(g=>g.First()).ToList()},true));
            }
            /// <summary>
            /// Collects each agent's distinct chosen families and searches for the largest number
            /// of agents that can each get a different family.
            /// </summary>
            static int MaximumDistinctStrategies(List<CharacterDecisionTrace> decisions)
            {
                var groups=decisions.GroupBy(d=>d.agentId).Select(g=>g.Select(x=>x.chosenFamily).Distinct().ToArray()).ToArray();
                return Assign(groups,0,new HashSet<string>());
            }
            /// <summary>
            /// Exhaustive backtracking: each agent is either skipped or given one of its families
            /// that no earlier agent has used. For groups [{a},{a,b}] the best is 2, with a then b.
            /// The work grows exponentially with agent count, which is small here.
            /// </summary>
            static int Assign(string[][] groups,int at,HashSet<string> used)
            {
                if(at==groups.Length)return used.Count;
                int best=Assign(groups,at+1,used);
                foreach(var family in groups[at]) if(used.Add(family)){best=Math.Max(best,Assign(groups,at+1,used));used.Remove(family);}
                return best;
            }
            /// <summary>
            /// True when the source event happened while the most recent StageEntered before it was
            /// TR1, TR2 or TR3. If no stage had been entered yet, the stage number is 0 and the
            /// result is false.
            /// </summary>
            bool EarlySource(ThirdRouteSnapshot snapshot,LivingState living,string source)
            { var e=living.events.Find(x=>x.id==source); if(e==null)return false; var stage=snapshot.runtime.events.LastOrDefault(x=>x.kind=="StageEntered"&&x.time<e.time); int n=stage==null?0:StageNumber(stage.stageId); return n>=1&&n<=3; }
            /// <summary>
            /// Looks for a chain from early history to a late decision and its outcome in D0 versus
            /// D1. Both D runs must exist. D0 is treated as the "silent" timeline and D1 as the
            /// "heard" one.
            /// </summary>
            void HistoryProof()
            {
                if(!finals.ContainsKey("D0")||!finals.ContainsKey("D1")){CheckIt("history_changes_late_choice",false,"No valid early fork",true);return;}
                var silent=Final("D0");var heard=Final("D1");var liveSilent=lives["D0"];var liveHeard=lives["D1"];
                HistoryChain chain=null;
                // Identify an early source on the silent timeline, find the matching action in D1, and require its scored influence.
                foreach(var sd in silent.context.decisions.Where(d=>StageNumber(d.stageId)>=6))
                {
                    // Late decisions are matched by agent, stage and their position among that
                    // agent's decisions in that stage. For example, silex's second decision in TR6
                    // in D0 is paired with silex's second decision in TR6 in D1.
                    int index=silent.context.decisions.Where(x=>x.agentId==sd.agentId&&x.stageId==sd.stageId).ToList().IndexOf(sd);
                    foreach(var hd in heard.context.decisions.Where(x=>x.agentId==sd.agentId&&x.stageId==sd.stageId).Skip(index).Take(1))
                    foreach(var sc in sd.candidates)
                    {
                        // Only candidates whose history score differs by at least .0001 between
                        // the runs are considered.
                        var hc=hd.candidates.Find(x=>x.action==sc.action);if(hc==null||Mathf.Abs(sc.history-hc.history)<.0001f)continue;
                        // Each side needs its own early TR1–TR3 source among the candidate's
                        // history sources.
                        var sourceA=sc.historySources.FirstOrDefault(id=>EarlySource(silent,liveSilent,id)); var sourceB=hc.historySources.FirstOrDefault(id=>EarlySource(heard,liveHeard,id));
                        if(sourceA==null||sourceB==null)continue;var a=liveSilent.events.Find(e=>e.id==sourceA);var b=liveHeard.events.Find(e=>e.id==sourceB);
                        // Local memory is the audited domain; convergence below is the shared-scenario domain.
                        if(a.action!=b.action||a.detail==b.detail)continue;
                        // The consequence is the first completed or failed action by the same
                        // agent that lists the decision event as a cause.
                        var sa=liveSilent.events.Find(e=>(e.action=="CharacterActionCompleted"||e.action=="CharacterActionFailed")&&e.actor==sd.agentId&&e.causes.Contains(sd.eventId));
                        var hb=liveHeard.events.Find(e=>(e.action=="CharacterActionCompleted"||e.action=="CharacterActionFailed")&&e.actor==hd.agentId&&e.causes.Contains(hd.eventId));
                        // Only the first qualifying chain is kept. The break exits the candidate
                        // loop, and the check after it exits the decision loop.
                        if(sa!=null&&hb!=null){chain=new HistoryChain{agent=sd.agentId,earlyEventA=a.id,earlyEventB=b.id,earlyDetailA=a.detail,earlyDetailB=b.detail,carryDomain="Retained local evidence confidence / strategy history",lateEventA=sd.eventId,lateEventB=hd.eventId,candidate=sc.action,lateHistoryScoreA=sc.history,lateHistoryScoreB=hc.history,chosenA=sd.chosenAction,chosenB=hd.chosenAction,consequenceA=sa.id+" "+sa.detail,consequenceB=hb.id+" "+hb.detail}; break;}
                    }
                    if(chain!=null)break;
                }
                // Behavioural: no matching chain gives PARTIAL, and the detail text asks that
                // profiles not be tuned to force one.
                CheckIt("history_changes_late_choice",chain!=null,chain==null?"No observed early TR1–TR3 source -> changed late history score -> decision -> actual consequence chain; do not tune desired split":JsonUtility.ToJson(chain),true);
                if(chain!=null)Write("character-history-late-choice.json",JsonUtility.ToJson(chain,true));
                // Convergences are paired by id. A pair passes only when the carried living states
                // differ both in Material and in DecisionPath.
                bool material=false;foreach(var ca in silent.runtime.convergences){var cb=heard.runtime.convergences.Find(x=>x.id==ca.id);if(cb==null)continue;var preA=JsonUtility.FromJson<ThirdRouteCarry>(ca.carryJson);var preB=JsonUtility.FromJson<ThirdRouteCarry>(cb.carryJson);if(Material(preA.living)!=Material(preB.living)&&DecisionPath(preA.living)!=DecisionPath(preB.living)){material=true;break;}}
                CheckIt("D_convergence_preserves_material_history",material,"Same named convergence with different learned/social/resource state and actual decision histories",true);
            }
            /// <summary>
            /// Order matters. Isolation needs initials from A, B and C. HistoryFork needs the TR2
            /// snapshot from run A. Behaviour and HistoryProof need the stored finals and lives.
            /// SemanticCorruption uses the state Persistence leaves behind.
            /// </summary>
            IEnumerator Suite()
            {
                yield return RunScenario("A"); yield return RunScenario("B"); yield return RunScenario("C"); Isolation(); yield return HistoryFork(); Behaviour(); HistoryProof();
                // Replays A without End, so finals["A"] from the first run stays the reference.
                // The replay's whole final JSON must equal it byte for byte.
                Fixture("A");yield return Steps(Horizon);CheckIt("same_seed_whole_state_replay",runtime.SaveJson()==finals["A"],"Same seed and input; entire final JSON byte equality");
                yield return Persistence();SemanticCorruption();
                // One CSV row per entry in report.runs, in run order. Repeated "A" fixtures that
                // never reach End add no row.
                Write("character-comparison.json",JsonUtility.ToJson(report,true));Write("character-comparison.csv","run,time,status,stages,decisions,activeAgents,delivered,failedMessages,resourceError,pathHash,materialHash\n"+string.Join("\n",report.runs.Select(r=>r.run+","+r.time.ToString("R")+","+r.status+","+r.stages.Count+","+r.decisions+","+r.activeAgents+","+r.delivered+","+r.failedMessages+","+r.maxResourceError.ToString("R")+","+r.pathHash+","+r.materialHash)));
            }
            public IEnumerator Execute() { return Suite(); }
            /// <summary>
            /// An exception is recorded as a FAIL check before the verdict is set. The verdict is
            /// FAIL if any check failed, otherwise PARTIAL if any is partial, otherwise PASS, which
            /// also covers an empty test list.
            /// </summary>
            public void Finish(Exception exception)
            { if(exception!=null)CheckIt("runtime_exception",false,exception.ToString());report.verdict=report.tests.Any(t=>t.status=="FAIL")?"FAIL":report.tests.Any(t=>t.status=="PARTIAL")?"PARTIAL":"PASS";Write("character-spine-verifier.json",JsonUtility.ToJson(report,true));Write("character-spine-verifier.txt","VERDICT "+report.verdict+"\n"+string.Join("\n",report.tests.Select(t=>t.status+" "+t.name+" "+t.detail)));Debug.Log("CHARACTER_SPINE_VERIFIER_DONE "+report.verdict);}
            /// <summary>
            /// Wrapper so JsonUtility can serialize a list of decision traces.
            /// </summary>
            [Serializable] public sealed class DecisionList { public List<CharacterDecisionTrace> decisions; }
            /// <summary>
            /// Evidence record for history_changes_late_choice. Fields ending in A come from D0 and
            /// fields ending in B from D1.
            /// </summary>
            [Serializable] public sealed class HistoryChain
            {
                public string agent, earlyEventA, earlyEventB, earlyDetailA, earlyDetailB, carryDomain, lateEventA, lateEventB, candidate, chosenA, chosenB, consequenceA, consequenceB;
                public float lateHistoryScoreA, lateHistoryScoreB;
            }
        }
    }
}
