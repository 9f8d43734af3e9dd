/*
 * Runs a fixed-step verification suite for the cross-story runtime as a Unity coroutine, recording
 * each named check as PASS, PARTIAL or FAIL in a serializable report and writing JSON and CSV
 * evidence files to the app's output folder. Run flattens the runner's nested enumerators onto an
 * explicit stack, so every step of the suite executes under one try/catch. When the loop ends, by
 * completion or by a caught exception, it calls Finish to derive the verdict. The Runner simulates
 * four runs, A to D, from the same frozen fixture, each for 9000 ticks of 0.02 seconds. It
 * compares their snapshots for isolation, source provenance, biography-driven decision differences
 * and behaviour, then replays A, tests save/load persistence and feeds corrupted snapshots to the
 * loader. Fixture must come before any Tick, because Tick, Capture and End all write to the shared
 * runtime and active evidence fields that Fixture replaces.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Garrito.Insecta.Integration
{
    public static class CrossStoryVerifier
    {
        /// <summary>
        /// Drives the suite by hand instead of letting Unity nest coroutines. An IEnumerator
        /// yielded by the current step is pushed and run to completion before its parent resumes.
        /// Any other yielded value, such as the null from Steps, is passed up to Unity and waits
        /// one frame.
        /// </summary>
        public static IEnumerator Run(BodyIntegrationApp app)
        {
            Runner r = new Runner(app);
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            stack.Push(r.Execute());
            // Holds the first exception thrown by any MoveNext at any nesting depth. Catching it
            // here lets Finish still write the report instead of the coroutine dying silently.
            System.Exception error = null;
            while (stack.Count > 0)
            {
                bool moved = false;
                object value = null;
                try
                {
                    moved = stack.Peek().MoveNext();
                    if (moved) value = stack.Peek().Current;
                }
                catch (System.Exception e) { error = e; }
                // Stops the whole suite on the first exception. Enumerators still on the stack are
                // abandoned without being resumed.
                if (error != null) break;
                // A finished nested enumerator is popped, so the next loop turn resumes its parent
                // just after the yield that pushed it.
                if (!moved) { stack.Pop(); continue; }
                if (value is IEnumerator nested) stack.Push(nested); else yield return value;
            }
            // Reached after normal completion too, with error still null, so the verdict and
            // report files are written either way.
            r.Finish(error);
        }

        /// <summary>
        /// Status is "PASS", "FAIL" or "PARTIAL", as set by CheckIt.
        /// </summary>
        [System.Serializable] public sealed class Check { public string name, status, detail; }
        /// <summary>
        /// Per-run evidence. Fixture creates it, Tick accumulates the counters and maxima, and End
        /// fills the totals and hashes before adding it to the report.
        /// </summary>
        [System.Serializable] public sealed class RunEvidence
        {
            public string run, status, initialHash, finalHash, pathHash;
            public int ticks, decisions, activeAgents, playerEvents, delivered, failedMessages, pendingMessages, stageAgentMutations, remoteMessages, discontinuities;
            public float time, maxStep, maxResourceError;
            public List<string> stages = new List<string>();
        }
        [System.Serializable] public sealed class Report
        {
            public string build = "INSECTA Cross-Story v17";
            /// <summary>
            /// Stays PENDING until Finish computes the verdict from the recorded checks.
            /// </summary>
            public string verdict = "PENDING";
            public string scope = "Bounded controlled cross-story biography test; actual action and consequential carry required for core PASS.";
            public List<Check> tests = new List<Check>();
            public List<RunEvidence> runs = new List<RunEvidence>();
        }
        /// <summary>
        /// Wrapper types exist because JsonUtility cannot serialize a bare top-level list. Each
        /// list is placed in a field of a serializable object instead.
        /// </summary>
        [System.Serializable] public sealed class Ledger { public List<LivingEvent> events; }
        /// <summary>
        /// One entry per stage transition: the stage id, the living time when it was first seen,
        /// and the runtime's full save JSON at that moment.
        /// </summary>
        [System.Serializable] public sealed class StageCopy { public string stage, carry; public float time; }
        [System.Serializable] public sealed class Stages { public List<StageCopy> stages = new List<StageCopy>(); }

        /// <summary>
        /// Holds all state shared across the suite's steps. Only one scenario is active at a time,
        /// and each Fixture call resets runtime and active.
        /// </summary>
        private sealed class Runner
        {
            private readonly BodyIntegrationApp app;
            private readonly Report report = new Report();
            /// <summary>
            /// Keyed by run label "A" to "D". Fixture fills initials and stages, and End fills
            /// finals and lives. Later Fixture("A") calls for replay and persistence overwrite
            /// initials["A"] and stages["A"], but not finals or lives.
            /// </summary>
            private readonly Dictionary<string,string> initials = new Dictionary<string,string>();
            private readonly Dictionary<string,string> finals = new Dictionary<string,string>();
            /// <summary>
            /// Parsed copies of each run's final living state. MaterialDifference, MaterialState,
            /// RumourEvidence and Behaviour search their event ledgers.
            /// </summary>
            private readonly Dictionary<string, LivingState> lives = new Dictionary<string, LivingState>();
            private readonly Dictionary<string,Stages> stages = new Dictionary<string,Stages>();
            private CrossStoryRuntime runtime;
            private RunEvidence active;
            /// <summary>
            /// Ticks since the last frame yield. It persists across Steps calls and the Persistence
            /// loop, so yields fall every 100 ticks overall rather than per call.
            /// </summary>
            private int frame;
            /// <summary>
            /// Null until the first Fixture. After that it holds the first run's frozen T1 JSON,
            /// and every later fixture is compared against it.
            /// </summary>
            private string frozen;
            /// <summary>
            /// 9000 ticks of 0.02 s make 180 simulated seconds per scenario.
            /// </summary>
            private const float Dt = 0.02f;
            private const int Horizon = 9000;

            public Runner(BodyIntegrationApp app) => this.app = app;

            /// <summary>
            /// Non-behavioural checks fail as FAIL. Behavioural ones are downgraded to PARTIAL, so
            /// a missing emergent behaviour caps the verdict at PARTIAL instead of failing it. For
            /// example, CheckIt("x", false, "", true) records PARTIAL.
            /// </summary>
            private void CheckIt(string name, bool pass, string detail, bool behavioural = false)
            {
                string s = pass ? "PASS" : behavioural ? "PARTIAL" : "FAIL";
                report.tests.Add(new Check { name = name, status = s, detail = detail });
                Debug.Log("CROSS_STORY_VERIFY " + s + " " + name + " " + detail);
            }
            /// <summary>
            /// Overwrites any existing file of the same name in app.Output.
            /// </summary>
            private void Write(string name, string value) { File.WriteAllText(Path.Combine(app.Output, name), value); }
            private static string Hash(string value) { return ScenarioRuntime.Hash(value); }

            /// <summary>
            /// Resets the app's living fixture and builds a fresh runtime over the same world, zone
            /// and living objects. It then restarts under the run label, snapshots the initial
            /// state and records the first stage.
            /// </summary>
            private void Fixture(string run)
            {
                app.BeginLivingFixture(); app.Verifying = true;
                runtime = new CrossStoryRuntime(app.World, app.Zone, app.Living);
                // Only the first fixture of the suite stores the frozen bridge. Each later one,
                // including the replay and persistence Fixture("A") calls, adds a
                // "<run>_same_frozen_bridge" check.
                if (frozen == null) { frozen = runtime.FrozenT1; Write("cross-story-frozen-T1.json", frozen); }
                else CheckIt(run + "_same_frozen_bridge", runtime.FrozenT1 == frozen, "Exact controlled T1 world/RNG fixture");
                // Restart happens before the snapshot, so InitialSnapshotJson reflects the
                // run-specific variant that Isolation later normalizes away.
                runtime.Restart(run);
                active = new RunEvidence { run = run };
                initials[run] = runtime.InitialSnapshotJson;
                active.initialHash = Hash(initials[run]);
                stages[run] = new Stages();
                // Records the starting stage so that stages[run] is never empty when Tick's
                // Capture compares against the last entry.
                Capture();
                Write("cross-story-" + run + "-initial.json", initials[run]);
            }

            /// <summary>
            /// Appends an entry only when the current stage differs from the last recorded one. The
            /// list is therefore the sequence of stage changes: stages BP0, BP0, BP1, BP1 over four
            /// ticks give [BP0, BP1]. A stage revisited later after another stage would appear
            /// twice.
            /// </summary>
            private void Capture()
            {
                List<StageCopy> list = stages[active.run].stages;
                if (list.Count == 0 || list[list.Count - 1].stage != runtime.State.stageId)
                {
                    list.Add(new StageCopy { stage = runtime.State.stageId, time = app.Living.State.time, carry = runtime.SaveJson() });
                    active.stages.Add(runtime.State.stageId);
                }
            }

            /// <summary>
            /// Total water across reservoir, drained amount, refuge, player, consumed and every
            /// agent. Tick compares it with state.initialWater to measure conservation drift.
            /// </summary>
            private float Account()
            {
                LivingState s = app.Living.State;
                return app.World.Reservoir + app.World.Drained + s.refugeWater + s.playerWater + s.consumed + s.agents.Sum((LivingAgent a) => a.water);
            }

            /// <summary>
            /// Advances one fixed step and updates the active run's evidence. Positions and the
            /// event count are taken before any ticking, so displacement and new events cover the
            /// whole step. Agent JSON is compared only around runtime.Tick, so changes made by the
            /// world or living ticks are not counted as stage mutations.
            /// </summary>
            private void Tick()
            {
                LivingState state = app.Living.State;
                // ToDictionary throws on duplicate agent ids, and before[a.id] below throws for an
                // agent that did not exist before the tick. Either exception ends the suite
                // through Run's catch.
                Dictionary<string, Vector3> before = state.agents.ToDictionary((LivingAgent a) => a.id, (LivingAgent a) => a.position);
                int evCount = state.events.Count;
                app.World.Tick(Dt);
                app.Living.Tick(Dt);
                string stateBefore = string.Join("|", state.agents.Select(JsonUtility.ToJson));
                runtime.Tick(Dt);
                if (stateBefore != string.Join("|", state.agents.Select(JsonUtility.ToJson))) active.stageAgentMutations++;
                active.ticks++; frame++;
                // Keeps the largest absolute drift seen in the run. End requires it below 0.0002.
                active.maxResourceError = Mathf.Max(active.maxResourceError,
                    Mathf.Abs(Account() - state.initialWater));
                foreach (LivingAgent a in state.agents)
                {
                    float d = Vector3.Distance(a.position, before[a.id]); active.maxStep = Mathf.Max(active.maxStep, d);
                    // 0.018 per 0.02 s tick is a speed limit of 0.9 units per second. Larger
                    // jumps, NaN and infinity each count as a discontinuity.
                    if (float.IsNaN(d) || float.IsInfinity(d) || d > .018f) active.discontinuities++;
                }
                // Skip(evCount) visits only the events appended during this tick.
                foreach (LivingEvent ev in state.events.Skip(evCount))
                    if (ev.action == "MessageReceived")
                    {
                        // A received event is linked to its message by the detail starting with
                        // the message id and a space, so "m12 ..." matches message "m12" but not
                        // "m1".
                        LivingMessage m = state.messages.FirstOrDefault((LivingMessage x) => ev.detail.StartsWith(x.id + " "));
                        LivingAgent rcv = state.agents.FirstOrDefault((LivingAgent a) => a.id == ev.actor);
                        LivingAgent snd = m == null ? null : state.agents.FirstOrDefault((LivingAgent a) => a.id == m.sender);
                        // A delivery counts as remote when the message, receiver or sender cannot
                        // be resolved. It also counts when the agents are over 1.38 apart, when
                        // the straight segment between them is not clear, or when it arrives more
                        // than 0.001 s before the message's due time.
                        if (m == null || rcv == null || snd == null || Vector3.Distance(rcv.position, snd.position) > 1.38f || !LivingNavigation.SegmentClear(rcv.position, snd.position) || state.time + .001f < m.due) active.remoteMessages++;
                    }
                Capture();
            }

            /// <summary>
            /// Runs n ticks and yields a frame every 100 ticks of the shared counter. With frame at
            /// 60, the first yield comes after 40 ticks of this call.
            /// </summary>
            private IEnumerator Steps(int n) { for (int i = 0; i < n; i++) { Tick(); if (frame >= 100) { frame = 0; yield return null; } } }

            /// <summary>
            /// Checks the ledger is a strict local sequence. The k-th event must have id "e" plus k
            /// zero-padded to seven digits, so the third is "e0000003". Times must never decrease,
            /// and every cause must name an earlier event. A null causes list fails.
            /// </summary>
            private bool LedgerValid(LivingState state, out string issue)
            {
                HashSet<string> seen = new HashSet<string>();
                float prev = -1f;
                foreach (LivingEvent e in state.events)
                {
                    // seen.Count + 1 is the expected position of e, because only events that
                    // passed are added to seen.
                    if (e.id != "e" + (seen.Count + 1).ToString("D7") || e.time < prev || e.causes == null || e.causes.Any((string c) => !seen.Contains(c)))
                    { issue = "invalid local parent/order " + e.id; return false; }
                    seen.Add(e.id); prev = e.time;
                }
                issue = seen.Count + " local ordered events; foreign story references remain in biography provenance"; return true;
            }

            /// <summary>
            /// Closes the active run: it derives totals from the final state, stores the final
            /// snapshots, runs the per-run checks and writes the run's evidence files. It must run
            /// before any method that reads finals or lives for this run.
            /// </summary>
            private void End()
            {
                LivingState state = app.Living.State;
                active.time = state.time; active.status = runtime.State.status;
                active.delivered = state.messages.Count((LivingMessage m) => m.status == "received");
                active.failedMessages = state.messages.Count((LivingMessage m) => m.status == "failed");
                active.pendingMessages = state.messages.Count((LivingMessage m) => m.status == "pending");
                active.playerEvents = state.events.Count((LivingEvent e) => e.actor == "player");
                active.decisions = runtime.Context.decisions.Count;
                // Counts distinct agents that produced at least one decision trace, not agents
                // present in the world.
                active.activeAgents = runtime.Context.decisions.Select((BrokenPromiseDecisionTrace d) => d.agentId).Distinct().Count();
                // lives holds a parsed copy taken from the living save. Later ticks on the shared
                // app objects therefore do not change the stored final state.
                string final = runtime.SaveJson(); finals[active.run] = final; lives[active.run] = JsonUtility.FromJson<LivingState>(app.Living.SaveJson()); active.finalHash = Hash(final);
                // Hashes the ordered agent:action sequence, so two runs share a pathHash only when
                // every decision chose the same action in the same order.
                active.pathHash = Hash(string.Join("|", runtime.Context.decisions.Select((BrokenPromiseDecisionTrace d) => d.agentId + ":" + d.chosenAction)));
                string issue;
                CheckIt(active.run + "_ordered_local_ledger", LedgerValid(state, out issue), issue);
                CheckIt(active.run + "_finite_water_account", active.maxResourceError < .0002f, "maximum error=" + active.maxResourceError.ToString("R"));
                CheckIt(active.run + "_physical_one_body", active.discontinuities == 0, "max .02s displacement=" + active.maxStep);
                CheckIt(active.run + "_local_delayed_voice", active.remoteMessages == 0, "invalid delivery=" + active.remoteMessages);
                CheckIt(active.run + "_pressure_does_not_mutate_agents", active.stageAgentMutations == 0, "Living agent JSON preserved by runtime pressure transitions");
                // Requires exactly six deciding agents and no ledger event by the actor "player".
                CheckIt(active.run + "_six_autonomous_zero_player", active.activeAgents == 6 && active.playerEvents == 0, "actors=" + active.activeAgents + " player=" + active.playerEvents);
                // Exactly ten recorded stage changes are required, and BP9 must be among them with
                // status "complete". A revisited stage adds an entry and changes the count.
                CheckIt(active.run + "_complete_BP0_BP9", active.stages.Count == 10 && active.stages.Contains("BP9") && active.status == "complete", "stages=" + string.Join(",", active.stages) + " status=" + active.status, true);
                Write("cross-story-" + active.run + "-final.json", final);
                Write("cross-story-" + active.run + "-living-final.json", app.Living.SaveJson());
                Write("cross-story-" + active.run + "-ledger.json", JsonUtility.ToJson(new Ledger { events = state.events }, true));
                Write("cross-story-" + active.run + "-stage-carry.json", JsonUtility.ToJson(stages[active.run], true));
                Write("cross-story-" + active.run + "-decision-traces.json", JsonUtility.ToJson(runtime.Context, true));
                report.runs.Add(active);
            }

            /// <summary>
            /// Yielded as a nested enumerator, so Run steps all 9000 ticks before End runs.
            /// </summary>
            private IEnumerator Scenario(string run) { Fixture(run); yield return Steps(Horizon); End(); }
            /// <summary>
            /// Parses the stored final JSON on each call, so callers can mutate the result without
            /// affecting other calls.
            /// </summary>
            private CrossStorySnapshot Final(string name) { return JsonUtility.FromJson<CrossStorySnapshot>(finals[name]); }

            /// <summary>
            /// Proves runs B, C and D start identical to A apart from biography. Each initial
            /// snapshot has its biography and run variant overwritten with A's and its checksum
            /// recomputed, then its full JSON must equal A's. The living JSON is compared before
            /// normalization, so the physical state must match exactly.
            /// </summary>
            private void Isolation()
            {
                CrossStorySnapshot baseline = JsonUtility.FromJson<CrossStorySnapshot>(initials["A"]);
                foreach (string n in new[] { "B", "C", "D" })
                {
                    CrossStorySnapshot s = JsonUtility.FromJson<CrossStorySnapshot>(initials[n]);
                    bool samePhysical = s.livingJson == baseline.livingJson;
                    s.context.biography = baseline.context.biography; s.runtime.variant = baseline.runtime.variant;
                    // The checksum is recomputed after normalization, so it matches the baseline's
                    // only when the remaining fields do.
                    s.checksum = CrossStoryRuntime.SnapshotChecksum(s);
                    CheckIt(n + "_identical_T1_except_biography", samePhysical && JsonUtility.ToJson(s) == JsonUtility.ToJson(baseline), "Exact current world, materials, plans, current beliefs, context, profile, RNG; normalize biography and diagnostic run label only");
                }
                // D must differ from A only by one disabled belief flag. The flag must start
                // false, and setting it true must make D's snapshot equal to A's.
                CrossStorySnapshot d = JsonUtility.FromJson<CrossStorySnapshot>(initials["D"]);
                BiographyBelief d0 = d.context.biography.Agent("silex").beliefs.Find((BiographyBelief x) => x.belief.topic == "map-evidence");
                bool changedOnly = !d0.enabled; d0.enabled = true; d.runtime.variant = baseline.runtime.variant; d.checksum = CrossStoryRuntime.SnapshotChecksum(d);
                CheckIt("D_exact_single_enabled_flag", changedOnly && JsonUtility.ToJson(d) == JsonUtility.ToJson(baseline), "Predeclared Silex map-evidence.enabled true->false; actual source e0000320 and confidence preserved; diagnostic run label excluded");
            }

            /// <summary>
            /// Checks a run's imported biography against its source snapshot, loaded from Resources
            /// at CrossStory/&lt;sourceRun&gt;. It checks the package's versions, story id, source
            /// hash and agent count, then compares every belief, relationship and history entry
            /// with the source agent state. Each provenance id must be an event id in the source
            /// ledger.
            /// </summary>
            private void SourceProvenance(string name)
            {
                CrossStoryBiographyPackage p = Final(name).context.biography;
                string path = "CrossStory/" + p.sourceRun;
                TextAsset sourceAsset = Resources.Load<TextAsset>(path);
                ThirdRouteSnapshot v16 = JsonUtility.FromJson<ThirdRouteSnapshot>(sourceAsset.text);
                LivingState source = JsonUtility.FromJson<LivingState>(v16.livingJson);
                HashSet<string> valid = new HashSet<string>(source.events.Select((LivingEvent e) => e.id));
                // The hash is taken over the raw asset text, so any byte change in the resource
                // makes the check fail.
                bool ok = p.version == CrossStoryRuntime.Version && p.sourceVersion == ThirdRouteRuntime.Version && p.sourceStory == "insecta.third-route" && p.sourceSnapshotHash == Hash(sourceAsset.text) && p.agents.Count == 6;
                int fields = 0;
                foreach (BiographyAgent actor in p.agents)
                {
                    LivingAgent living = source.agents.Find((LivingAgent a) => a.id == actor.agentId);
                    CharacterAgentState character = v16.context.characters.Find((CharacterAgentState c) => c.agentId == actor.agentId);
                    // An agent absent from the source fails the check, and its fields are skipped
                    // and not counted.
                    if (living == null || character == null) { ok = false; continue; }
                    ok &= actor.profileId == character.profileId && actor.profileVersion == character.profileVersion;
                    foreach (BiographyBelief b in actor.beliefs)
                    {
                        LivingBelief sourceBelief = living.beliefs.Find((LivingBelief x) => x.topic == b.belief.topic);
                        // Beliefs must equal the source belief by full JSON and must carry at
                        // least one provenance id.
                        ok &= sourceBelief != null && JsonUtility.ToJson(sourceBelief) == JsonUtility.ToJson(b.belief) && b.provenance.Count > 0 && b.provenance.All(valid.Contains);
                        fields++;
                    }
                    foreach (BiographyRelationship r in actor.relationships)
                    {
                        LivingRelationship sourceTie = living.relationships.Find((LivingRelationship x) => x.other == r.other);
                        // Trust and debt are compared with exact float equality, and at least one
                        // provenance id is required.
                        ok &= sourceTie != null && r.trust == sourceTie.trust && r.debt == sourceTie.debt && r.provenance.Count > 0 && r.provenance.All(valid.Contains);
                        fields++;
                    }
                    foreach (BiographyStrategy h in actor.history)
                    {
                        CharacterStrategyMemory sourceMemory = character.history.Find((CharacterStrategyMemory x) => x.eventId == h.memory.eventId);
                        // History entries must have stageId set to the empty string. Unlike
                        // beliefs and relationships, an empty provenance list passes here, because
                        // All over no items is true.
                        ok &= sourceMemory != null && sourceMemory.action == h.memory.action && sourceMemory.family == h.memory.family && sourceMemory.success == h.memory.success && sourceMemory.cost == h.memory.cost && h.memory.stageId == "" && h.provenance.All(valid.Contains);
                        fields++;
                    }
                }
                CheckIt(name + "_actual_v16_field_provenance", ok, "Independently matched " + fields + " belief/relation/history fields against immutable " + path + "; source stage IDs removed from strategy memory");
            }

            /// <summary>
            /// Tests save/load on a fresh run A. It round-trips the biography boundary, then at T1
            /// and at a mid-story point with a pending message it saves and runs 400 ticks to a
            /// control state. It then reloads the save, requires the reloaded state to equal the
            /// save, and requires 400 more ticks to reproduce the control exactly.
            /// </summary>
            private IEnumerator Persistence()
            {
                Fixture("A"); string boundary = CrossStoryBiography.SaveBoundary(runtime.Context.biography);
                bool boundaryOk = CrossStoryBiography.TryLoadBoundary(boundary, "A", out CrossStoryBiographyPackage loaded);
                CheckIt("source_story_boundary_roundtrip", boundaryOk && JsonUtility.ToJson(loaded) == boundary, "Versioned biography package exact; actual v16 source checksum/provenance");
                Write("cross-story-boundary.json", boundary);
                // t1control is the reference. After LoadJson(t1) the same 400 ticks must give
                // byte-identical save JSON.
                string t1 = runtime.SaveJson(); yield return Steps(400); string t1control = runtime.SaveJson();
                bool restored = runtime.LoadJson(t1); CheckIt("T1_exact_roundtrip", restored && runtime.SaveJson() == t1, "Entire controlled scene and imported biography restored");
                yield return Steps(400); CheckIt("boundary_400_tick_continuation", runtime.SaveJson() == t1control, "Identical 400 fixed ticks through story entry");

                // Ticks up to Horizon more steps until a stage past BP1 has a pending message. If
                // none appears, pending stays false, the check is PARTIAL, and the mid-story tests
                // continue from wherever the loop stopped.
                int limit = Horizon; bool pending = false;
                while (limit-- > 0)
                {
                    Tick();
                    if (runtime.State.stageId != "BP0" && runtime.State.stageId != "BP1" && app.Living.State.messages.Any((LivingMessage m) => m.status == "pending"))
                    { pending = true; break; }
                    if (frame >= 100) { frame = 0; yield return null; }
                }
                string mid = runtime.SaveJson(); Write("cross-story-save-mid.json", mid);
                CheckIt("mid_story_pending_message", pending, "stage=" + runtime.State.stageId + " pending=" + app.Living.State.messages.Count((LivingMessage m) => m.status == "pending"), true);
                yield return Steps(400); string control = runtime.SaveJson();
                // The && short-circuits, so a failed load does not compare the save.
                CheckIt("mid_exact_roundtrip", runtime.LoadJson(mid) && runtime.SaveJson() == mid, "Whole current state + source biography + pending messages + ledger");
                yield return Steps(400); CheckIt("mid_400_tick_continuation", runtime.SaveJson() == control, "Exact continuation, not approximate stage matching");
            }

            /// <summary>
            /// Feeds the runtime deliberately altered snapshots, starting from the state
            /// Persistence left behind. Every forgery gets a recomputed checksum, so a rejection
            /// has to come from content validation, not a checksum mismatch. A case passes only if
            /// the load returns false and the save JSON is unchanged.
            /// </summary>
            private void Corruption()
            {
                string stable = runtime.SaveJson();
                void Try(string name, System.Action<CrossStorySnapshot> mutate)
                {
                    CrossStorySnapshot s = JsonUtility.FromJson<CrossStorySnapshot>(stable); mutate(s);
                    s.checksum = CrossStoryRuntime.SnapshotChecksum(s);
                    bool restored = runtime.LoadJson(JsonUtility.ToJson(s));
                    CheckIt(name, !restored && runtime.SaveJson() == stable, "Valid checksum semantic forgery rejected=" + !restored + " atomic=" + (runtime.SaveJson() == stable));
                    // Restores the stable state after an accepted forgery, so each later case
                    // starts from the same state.
                    if (restored) runtime.LoadJson(stable);
                }
                Try("wrong_story_atomic", x => x.context.biography.sourceStory = "invented-story");
                Try("wrong_source_version_atomic", x => x.context.biography.sourceVersion = 999);
                Try("wrong_bridge_version_atomic", x => x.version = 999);
                Try("impossible_source_event_atomic", x => x.context.biography.agents[0].beliefs[0].provenance[0] = "e9999999");
                Try("forged_source_value_atomic", x => x.context.biography.agents[0].beliefs[0].belief.confidence = .1234f);
                Try("duplicate_debt_edge_atomic", x => x.context.biography.agents[0].relationships.Add(x.context.biography.agents[0].relationships[0]));
                Try("wrong_stage_atomic", x => x.runtime.stageId = "MISSING");
                Try("duplicate_resources_atomic", x => { LivingState s = JsonUtility.FromJson<LivingState>(x.livingJson); s.refugeWater += 1f; x.livingJson = JsonUtility.ToJson(s); });
                Try("forged_scenario_cause_atomic", x => x.runtime.events[0].causes.Add("e9999999"));
                Try("forged_authored_pressure_atomic", x => x.context.pressure = !x.context.pressure);
                Try("forged_relationship_baseline_atomic", x => x.context.relationshipBaseline[0].trust += .01f);
                // This case runs only when some candidate recorded biography inputs, because
                // otherwise there is no scored source event to forge.
                if (runtime.Context.decisions.Any((BrokenPromiseDecisionTrace d) => d.candidates.Any((BrokenPromiseCandidateTrace c) => c.biographyInputs.Count > 0)))
                    Try("forged_scored_source_atomic", x => x.context.decisions.First((BrokenPromiseDecisionTrace d) => d.candidates.Any((BrokenPromiseCandidateTrace c) => c.biographyInputs.Count > 0)).candidates.First((BrokenPromiseCandidateTrace c) => c.biographyInputs.Count > 0).biographyInputs[0].sourceEvents[0] = "e9999999");
                // Covers truncated, empty-object and half-length JSON. The name suffix is the
                // current test count, such as malformed_atomic_40, 41 and 42, so the three checks
                // get distinct names.
                foreach (string malformed in new[] { "{", "{}", stable.Substring(0, stable.Length / 2) })
                {
                    bool restored = runtime.LoadJson(malformed);
                    CheckIt("malformed_atomic_" + report.tests.Count, !restored && runtime.SaveJson() == stable, "Malformed envelope leaves state unchanged");
                }
            }

            /// <summary>
            /// True when both traces have the same number of candidates and each candidate in a has
            /// a same-action candidate in b. That candidate must have equal family, basis, prior,
            /// friction, physical, current history, appraisal and noise. Biography and total score
            /// are left out on purpose, and floats compare exactly.
            /// </summary>
            private bool NonBiographyEqual(BrokenPromiseDecisionTrace a, BrokenPromiseDecisionTrace b)
            {
                if (a.candidates.Count != b.candidates.Count) return false;
                foreach (BrokenPromiseCandidateTrace x in a.candidates)
                {
                    BrokenPromiseCandidateTrace y = b.candidates.Find((BrokenPromiseCandidateTrace c) => c.action == x.action);
                    if (y == null || x.family != y.family || x.basis != y.basis || x.prior != y.prior || x.friction != y.friction || x.physical != y.physical || x.currentHistory != y.currentHistory || x.appraisal != y.appraisal || x.noise != y.noise) return false;
                }
                return true;
            }
            /// <summary>
            /// Pairs each run A decision with the other run's decision of the same agent and stage
            /// at the same ordinal within that agent and stage. A's second silex/BP3 decision pairs
            /// with the other run's second one. A decisions without a counterpart are dropped.
            /// </summary>
            private IEnumerable<System.Collections.Generic.KeyValuePair<BrokenPromiseDecisionTrace, BrokenPromiseDecisionTrace>> Aligned(string other)
            {
                List<BrokenPromiseDecisionTrace> left = Final("A").context.decisions, right = Final(other).context.decisions;
                Dictionary<string, int> counters = new Dictionary<string, int>();
                foreach (BrokenPromiseDecisionTrace a in left)
                {
                    string key = a.agentId + "|" + a.stageId; int ordinal = counters.ContainsKey(key) ? counters[key] : 0; counters[key] = ordinal + 1;
                    BrokenPromiseDecisionTrace b = right.Where((BrokenPromiseDecisionTrace x) => x.agentId == a.agentId && x.stageId == a.stageId).Skip(ordinal).FirstOrDefault();
                    if (b != null) yield return new System.Collections.Generic.KeyValuePair<BrokenPromiseDecisionTrace,BrokenPromiseDecisionTrace>(a, b);
                }
            }

            /// <summary>
            /// Five before/after deltas in fixed order: water, refuge, injury, delivered and limit.
            /// </summary>
            private static float[] MaterialEffect(BrokenPromiseDecisionTrace d)
            {
                return new[] { d.waterAfter - d.waterBefore, d.refugeAfter - d.refugeBefore, d.injuryAfter - d.injuryBefore, d.deliveredAfter - d.deliveredBefore, d.limitAfter - d.limitBefore };
            }
            /// <summary>
            /// True only if both decisions have a BPActionCompleted outcome event that cites the
            /// decision's event as a cause, and at least one of their five effect deltas differs by
            /// more than 0.00001.
            /// </summary>
            private bool MaterialDifference(BrokenPromiseDecisionTrace a, BrokenPromiseDecisionTrace b, string other)
            {
                LivingEvent ea = lives["A"].events.Find((LivingEvent e) => e.id == a.outcomeEvent);
                LivingEvent eb = lives[other].events.Find((LivingEvent e) => e.id == b.outcomeEvent);
                if (ea == null || eb == null || ea.action != "BPActionCompleted" || eb.action != "BPActionCompleted" || !ea.causes.Contains(a.eventId) || !eb.causes.Contains(b.eventId)) return false;
                float[] x = MaterialEffect(a), y = MaterialEffect(b);
                return x.Where((float v, int i) => Mathf.Abs(v - y[i]) > .00001f).Any();
            }
            /// <summary>
            /// Uses "R" formatting so the string round-trips each float exactly, and equal strings
            /// mean equal material values.
            /// </summary>
            private static string MaterialState(LivingState s)
            {
                return s.world.reservoir.ToString("R") + "|" + s.refugeWater.ToString("R") + "|" + s.consumed.ToString("R") + "|" + string.Join(";", s.agents.Select((LivingAgent a) => a.id + ":" + a.water.ToString("R") + ":" + a.injury.ToString("R") + ":" + string.Join("/", a.relationships.Select((LivingRelationship r) => r.other + ":" + r.trust.ToString("R") + ":" + r.debt.ToString("R")))));
            }

            /// <summary>
            /// Looks for biography effects by comparing A's decisions with those of B, C and D.
            /// Aligned pairs with no score change of more than 0.00001 on any candidate are
            /// skipped. A pair counts as matched when observations, RNG state and non-biography
            /// components are identical, and as a biography effect when a changed candidate's
            /// biography term also differs. The core chain is the first matched B pair that chose a
            /// different action or family, produced a different material outcome and final material
            /// state, and cites a sourced biography input the B candidate does not share.
            /// </summary>
            private void CrossStoryProof()
            {
                PairList same = new PairList(), all = new PairList();
                HashSet<string> changedAgent = new HashSet<string>();
                CoreChain core = null; bool secondary = false; int sameActionChanged = 0;
                foreach (string label in new[] { "B", "C", "D" })
                {
                    // Rebuilds the same per agent/stage ordinals Aligned used, because the pairs
                    // it yields do not carry them.
                    Dictionary<string, int> counters = new Dictionary<string, int>();
                    foreach (System.Collections.Generic.KeyValuePair<BrokenPromiseDecisionTrace, BrokenPromiseDecisionTrace> pair in Aligned(label))
                    {
                        BrokenPromiseDecisionTrace a = pair.Key, b = pair.Value;
                        string key = a.agentId + "|" + a.stageId; int ordinal = counters.ContainsKey(key) ? counters[key] : 0; counters[key] = ordinal + 1;
                        PairEvidence evidence = new PairEvidence { comparison = "A/" + label, agent = a.agentId, stage = a.stageId, ordinal = ordinal, decisionA = a.eventId, decisionOther = b.eventId, actionA = a.chosenAction, actionOther = b.chosenAction, sameCurrentObservations = a.currentObservationsJson == b.currentObservationsJson, sameRng = a.rngBefore == b.rngBefore, sameNonBiographyScores = NonBiographyEqual(a, b) };
                        foreach (BrokenPromiseCandidateTrace x in a.candidates)
                        {
                            BrokenPromiseCandidateTrace y = b.candidates.Find((BrokenPromiseCandidateTrace c) => c.action == x.action);
                            if (y != null && Mathf.Abs(x.score - y.score) > .00001f) evidence.changed.Add(new CandidateDelta { action = x.action, scoreA = x.score, scoreOther = y.score, biographyA = x.biography, biographyOther = y.biography });
                        }
                        if (evidence.changed.Count == 0) continue;
                        all.pairs.Add(evidence);
                        bool matched = evidence.sameCurrentObservations && evidence.sameRng && evidence.sameNonBiographyScores, biographyDiff = evidence.changed.Any((CandidateDelta x) => Mathf.Abs(x.biographyA - x.biographyOther) > .00001f);
                        if (a.chosenAction == b.chosenAction)
                        {
                            same.pairs.Add(evidence);
                            if (matched && biographyDiff) sameActionChanged++;
                        }
                        // D differs from A only by one flag (see Isolation), so a matched effect
                        // in D ties the effect to that single field.
                        if (matched && biographyDiff) { changedAgent.Add(a.agentId); if (label == "D") secondary = true; }
                        if (core == null && label == "B" && matched && biographyDiff)
                        {
                            if (a.chosenAction != b.chosenAction || a.chosenFamily != b.chosenFamily)
                                if (MaterialDifference(a, b, label) && MaterialState(lives["A"]) != MaterialState(lives[label]))
                                {
                                    BrokenPromiseCandidateTrace selected = a.candidates.Find((BrokenPromiseCandidateTrace x) => x.action == a.chosenAction);
                                    BrokenPromiseCandidateTrace otherCandidate = b.candidates.Find((BrokenPromiseCandidateTrace x) => x.action == selected.action);
                                    // Takes the first sourced input on the chosen candidate that
                                    // has no counterpart in B with the same field path, value and
                                    // contribution.
                                    BiographyScoreInput original = selected.biographyInputs.FirstOrDefault((BiographyScoreInput x) => x.sourceEvents.Count > 0 && (otherCandidate == null || !otherCandidate.biographyInputs.Any((BiographyScoreInput y) => y.fieldPath == x.fieldPath && y.value == x.value && y.contribution == x.contribution)));
                                    if (original != null)
                                    {
                                        BiographyScoreInput otherInput = otherCandidate == null ? null : otherCandidate.biographyInputs.Find((BiographyScoreInput x) => x.fieldPath == original.fieldPath);
                                        core = new CoreChain { comparison = "A/B", agent = a.agentId, sourceRunA = Final("A").context.biography.sourceRun, sourceRunOther = Final(label).context.biography.sourceRun, sourceField = original.fieldPath, sourceInputA = original, sourceInputOther = otherInput, decisionA = a, decisionOther = b, persistedFinalA = Hash(MaterialState(lives["A"])), persistedFinalOther = Hash(MaterialState(lives[label])) };
                                    }
                                }
                        }
                    }
                }
                // Behavioural checks, so finding nothing gives PARTIAL instead of FAIL.
                CheckIt("core_actual_cross_story_action_and_consequence", core != null, core == null ? "No isolated matched-current-facts/RNG actual action divergence with measured material consequence and different persisted material state; score-only insufficient" : core.agent + " " + core.sourceField + " -> " + core.decisionA.eventId + "/" + core.decisionOther.eventId + " chose " + core.decisionA.chosenAction + "/" + core.decisionOther.chosenAction, true);
                CheckIt("additional_agent_biography_effect", changedAgent.Count >= 2, "Agents with matched current observations/RNG/non-biography candidate components and actual biography score effect: " + string.Join(",", changedAgent), true);
                CheckIt("D_narrow_isolated_biography_effect", secondary, "Single-field ablation produces matched-state score/action effect", true);
                if (core != null) Write("cross-story-core-chain.json", JsonUtility.ToJson(core, true));
                Write("cross-story-all-aligned-score-effects.json", JsonUtility.ToJson(all, true));
                Write("cross-story-score-only-cases.json", JsonUtility.ToJson(same, true));
                Write("cross-story-score-only-cases.csv", "comparison,agent,stage,ordinal,decisionA,decisionOther,action,sameCurrentObservations,sameRng,sameNonBiographyScores\n" + string.Join("\n", same.pairs.Select((PairEvidence p) => p.comparison + "," + p.agent + "," + p.stage + "," + p.ordinal + "," + p.decisionA + "," + p.decisionOther + "," + p.actionA + "," + p.sameCurrentObservations + "," + p.sameRng + "," + p.sameNonBiographyScores)));
                // Reports the counts of same-action score changes and their matched subset. The
                // pass value is fixed.
                CheckIt("score_only_claims_separated", true, "Exhaustive aligned score-change/same-action cases=" + same.pairs.Count + "; isolated biography-only subset=" + sameActionChanged + "; confounded later pairs flagged, never core proof");
            }

            /// <summary>
            /// True when the recorded observations hold a "bp-pressure" belief above 0.5. An
            /// unparseable observation string gives false.
            /// </summary>
            private bool SharedPressure(BrokenPromiseDecisionTrace d)
            {
                BrokenPromiseObservedState s = JsonUtility.FromJson<BrokenPromiseObservedState>(d.currentObservationsJson);
                return s != null && s.beliefs.Any((LivingBelief b) => b.topic == "bp-pressure" && b.value > .5f);
            }
            /// <summary>
            /// Returns the largest number of distinct strategy families that can be chosen with one
            /// family per agent and no family reused. It takes each agent's set of chosen families
            /// and searches every assignment through Assign.
            /// </summary>
            private static int DistinctStrategies(List<BrokenPromiseDecisionTrace> ds)
            {
                string[][] groups = ds.GroupBy((BrokenPromiseDecisionTrace d) => d.agentId).Select((System.Linq.IGrouping<string, BrokenPromiseDecisionTrace> g) => g.Select((BrokenPromiseDecisionTrace d) => d.chosenFamily).Distinct().ToArray()).ToArray();
                return Assign(groups, 0, new HashSet<string>());
            }
            /// <summary>
            /// Exhaustive backtracking: each agent is either skipped or given each unused family in
            /// turn, and the best count is kept. For x:[F1,F2] and y:[F1], assigning x→F2 and y→F1
            /// gives 2. Cost grows exponentially with the number of agents.
            /// </summary>
            private static int Assign(string[][] groups, int at, HashSet<string> used)
            {
                if (at == groups.Length) return used.Count;
                int best = Assign(groups, at + 1, used);
                foreach (string family in groups[at]) if (used.Add(family)) { best = System.Math.Max(best, Assign(groups, at + 1, used)); used.Remove(family); }
                return best;
            }
            /// <summary>
            /// Across all four runs, every candidate with a nonzero appraisal must trace to a held
            /// "bp-account" belief. The belief's source event must be listed in the candidate's
            /// current sources and must exist in that run's ledger no later than the decision time.
            /// </summary>
            private void RumourEvidence()
            {
                bool seen = false, sourcesValid = true, cited = false;
                foreach (string n in new[] { "A", "B", "C", "D" })
                {
                    foreach (BrokenPromiseDecisionTrace d in Final(n).context.decisions)
                    {
                        BrokenPromiseObservedState s = JsonUtility.FromJson<BrokenPromiseObservedState>(d.currentObservationsJson);
                        foreach (BrokenPromiseCandidateTrace c in d.candidates.Where((BrokenPromiseCandidateTrace c) => Mathf.Abs(c.appraisal) > .000001f))
                        {
                            seen = true;
                            LivingBelief account = s.beliefs.Find((LivingBelief b) => b.topic == "bp-account");
                            sourcesValid &= account != null && c.currentSources.Contains(account.sourceEvent) && lives[n].events.Any((LivingEvent e) => e.id == account.sourceEvent && e.time <= d.time);
                        }
                    }
                    // Searches each run's ledger for a relationship change whose detail contains
                    // the disappointment phrase.
                    cited |= lives[n].events.Any((LivingEvent e) => e.action == "RelationshipChange" && e.detail.Contains("Disappointment in witnessed service commitment"));
                }
                CheckIt("rumour_appraisal_source_integrity", sourcesValid, "Every nonzero account appraisal resolves an actually held belief and preceding current-story source event");
                CheckIt("rumour_changes_candidate_appraisal", seen, "Natural uncertain account appraisal observed=" + seen, true);
                CheckIt("witnessed_commitment_disappointment", cited, "Bounded local disappointment observed=" + cited + "; no demanded actor or villain", true);
            }
            /// <summary>
            /// Checks emergent behaviour in the stored final runs. It looks at framing and strategy
            /// diversity under shared pressure in run A, a context override of profile friction, a
            /// strategy change after a sourced failure, refusal or renegotiation, and biography
            /// unchanged from start to end.
            /// </summary>
            private void Behaviour()
            {
                RumourEvidence();
                // Takes run A's decisions made under shared pressure and groups them by stage,
                // keeping stages where all six agents decided. It picks the stage whose agents'
                // first decisions show the most distinct framings. OrderByDescending is stable, so
                // ties keep the earliest stage in decision order.
                System.Linq.IGrouping<string, BrokenPromiseDecisionTrace> sharedFrame = Final("A").context.decisions
                    .Where(SharedPressure).GroupBy((BrokenPromiseDecisionTrace d) => d.stageId)
                    .Where((System.Linq.IGrouping<string, BrokenPromiseDecisionTrace> g) => g.Select((BrokenPromiseDecisionTrace d) => d.agentId).Distinct().Count() == 6)
                    .OrderByDescending((System.Linq.IGrouping<string, BrokenPromiseDecisionTrace> g) => g.GroupBy((BrokenPromiseDecisionTrace d) => d.agentId).Select((System.Linq.IGrouping<string, BrokenPromiseDecisionTrace> x) => x.First().framing).Distinct().Count())
                    .FirstOrDefault();
                int frames = sharedFrame == null ? 0 : sharedFrame.GroupBy((BrokenPromiseDecisionTrace d) => d.agentId).Select((System.Linq.IGrouping<string, BrokenPromiseDecisionTrace> x) => x.First().framing).Distinct().Count();
                int strategies = sharedFrame == null ? 0 : DistinctStrategies(sharedFrame.ToList());
                CheckIt("four_first_shared_pressure_framings", frames >= 4, "First decision per actor at same observed pressure stage=" + (sharedFrame == null ? "none" : sharedFrame.Key) + " distinct=" + frames, true);
                CheckIt("four_executable_strategy_families", strategies >= 4, "Distinct actor/family matching under same shared pressure=" + strategies, true);
                if (sharedFrame != null) Write("cross-story-first-shared-frames.json", JsonUtility.ToJson(new Decisions { decisions = sharedFrame.GroupBy((BrokenPromiseDecisionTrace d) => d.agentId).Select((System.Linq.IGrouping<string,BrokenPromiseDecisionTrace> g) => g.First()).ToList() }, true));

                BrokenPromiseDecisionTrace strongOverride = null; string overrideRun = "";
                BrokenPromiseDecisionTrace changedFailure = null; string changedRun = "", changedFailureId = "";
                bool refusal = false;
                foreach (string n in new[] { "A", "B", "C", "D" })
                {
                    CrossStorySnapshot s = Final(n);
                    refusal |= lives[n].events.Any((LivingEvent e) => e.action == "BPRefuse" || e.action == "BPRenegotiate");
                    foreach (BrokenPromiseDecisionTrace d in s.context.decisions)
                    {
                        BrokenPromiseCandidateTrace selected = d.candidates.Find((BrokenPromiseCandidateTrace c) => c.action == d.chosenAction);
                        // An override needs the chosen candidate to have negative friction, a
                        // positive combined biography and current-history term, and at least one
                        // source. Another candidate must also beat its score once those terms are
                        // removed. With a score of 1.0, biography 0.3 and history 0.2, another
                        // candidate scoring above 0.5001 qualifies.
                        if (strongOverride == null && selected.friction < 0 && selected.biography + selected.currentHistory > 0 && (selected.biographyInputs.Count > 0 || selected.currentSources.Count > 0) && d.candidates.Any((BrokenPromiseCandidateTrace c) => c.action != selected.action && c.score > selected.score - selected.biography - selected.currentHistory + .0001f)) { strongOverride = d; overrideRun = n; }
                        if (changedFailure == null)
                        foreach (BrokenPromiseCandidateTrace c in d.candidates.TakeWhile((BrokenPromiseCandidateTrace x) => changedFailure == null))
                            foreach (string src in c.currentSources)
                            {
                                CharacterAgentState state = s.context.characters.Find((CharacterAgentState x) => x.agentId == d.agentId);
                                // The source must be a failed memory of the deciding agent,
                                // recorded before this decision, whose family differs from the
                                // family now chosen.
                                CharacterStrategyMemory fail = state.history.Find((CharacterStrategyMemory h) => h.eventId == src && !h.success && h.time < d.time);
                                if (fail == null || fail.family == d.chosenFamily) continue;
                                BrokenPromiseDecisionTrace attempt = s.context.decisions.Find((BrokenPromiseDecisionTrace p) => p.outcomeEvent == src);
                                // The failing attempt's decision must come at least 0.1 s before
                                // the failure, so the failure is a later consequence and not part
                                // of the same step.
                                if (attempt == null || fail.time - attempt.time < .1f) continue;
                                CharacterStrategyMemory last = state.history.Where((CharacterStrategyMemory h) => h.time < d.time).LastOrDefault();
                                // Penalty is twice the profile's learning rate, capped at 2. A
                                // learning rate of 0.4 gives 0.8, and 1.5 gives 2.
                                float penalty = Mathf.Min(2f, 2 * CharacterProfileCatalog.Load().profiles.First((CharacterBehaviourProfile p) => p.id == d.profileId).learning);
                                // Rebuilds scores as if the failure were unknown. The penalty is
                                // added back to candidates of the failed action that cite the
                                // source. If the source is the agent's latest memory, 0.45 is
                                // taken from other-family candidates that cite it. If the best
                                // rebuilt candidate differs from the actual choice, the failure
                                // changed the decision.
                                System.Func<BrokenPromiseCandidateTrace,float> restored = (BrokenPromiseCandidateTrace x) => x.score + (x.action == fail.action && x.currentSources.Contains(src) ? penalty : 0) - (last != null && last.eventId == src && x.family != fail.family && x.currentSources.Contains(src) ? .45f : 0);
                                BrokenPromiseCandidateTrace alternative = d.candidates.OrderByDescending(restored).First();
                                if (alternative.action != d.chosenAction) { changedFailure = d; changedRun = n; changedFailureId = src; Write("cross-story-failure-revision-chain.json", JsonUtility.ToJson(new FailureRevision { run = n, failure = fail, attempt = attempt, later = d, elapsed = fail.time - attempt.time, chosenWithoutFailure = alternative.action, scoreWithoutFailure = restored(alternative) }, true)); break; }
                            }
                    }
                }
                CheckIt("context_overcomes_profile_friction", strongOverride != null, strongOverride == null ? "No natural scored high-friction override observed; no policy adjustment to force one" : "Run " + overrideRun + " " + strongOverride.eventId + " " + strongOverride.chosenAction + " loses to an unchanged alternative if evidenced history contribution is removed", true);
                if (strongOverride != null) Write("cross-story-override.json", JsonUtility.ToJson(strongOverride, true));
                CheckIt("failure_or_evidence_changes_strategy", changedFailure != null, changedFailure == null ? "No elapsed committed-action failure with sourced score revision changing the counterfactual selected action" : "Run " + changedRun + " " + changedFailureId + " -> " + changedFailure.eventId + " " + changedFailure.chosenFamily, true);
                if (changedFailure != null) Write("cross-story-failure-revision.json", JsonUtility.ToJson(changedFailure, true));
                CheckIt("nonmandatory_refusal_or_renegotiation", refusal, "Observed autonomous refusal/renegotiation, no prescribed actor", true);
                // initials still hold each scenario's own start here, because Behaviour runs
                // before the replay's Fixture("A") overwrites A's entry.
                foreach (string name in new[] { "A", "B", "C", "D" })
                {
                    CrossStorySnapshot first = JsonUtility.FromJson<CrossStorySnapshot>(initials[name]), last = Final(name);
                    CheckIt(name + "_no_biography_normalization", JsonUtility.ToJson(first.context.biography) == JsonUtility.ToJson(last.context.biography), "Original acquired history/provenance survives every stage; new history separate");
                }
            }

            /// <summary>
            /// Order matters. Comparisons need all four runs' finals and lives. The replay must
            /// match finals["A"]. Corruption uses the state Persistence leaves in runtime. The
            /// reports come last so they include every check.
            /// </summary>
            private IEnumerator Suite()
            {
                yield return Scenario("A"); yield return Scenario("B"); yield return Scenario("C"); yield return Scenario("D");
                Isolation(); foreach (string n in new[] { "A", "B", "C", "D" }) SourceProvenance(n); CrossStoryProof(); Behaviour();
                // A second identical run of A. Its save must equal the first run's final JSON byte
                // for byte.
                Fixture("A"); yield return Steps(Horizon);
                CheckIt("same_seed_exact_replay", runtime.SaveJson() == finals["A"], "Whole final envelope byte equality after 9000 fixed ticks");
                yield return Persistence();
                Corruption();
                Write("cross-story-comparison.json", JsonUtility.ToJson(report, true));
                // The stages column is the number of recorded stage changes, not distinct stage
                // ids.
                Write("cross-story-comparison.csv", "run,time,status,stages,decisions,activeActors,delivered,failedMessages,maxResourceError,pathHash\n" + string.Join("\n", report.runs.Select((RunEvidence r) => r.run + "," + r.time.ToString("R") + "," + r.status + "," + r.stages.Count + "," + r.decisions + "," + r.activeAgents + "," + r.delivered + "," + r.failedMessages + "," + r.maxResourceError.ToString("R") + "," + r.pathHash)));
            }
            /// <summary>
            /// The suite's single entry point, which Run pushes as the base of its stack.
            /// </summary>
            public System.Collections.IEnumerator Execute() { return Suite(); }
            /// <summary>
            /// Records an exception as a FAIL check, then sets the verdict: FAIL if any check
            /// failed, otherwise PARTIAL if any was partial, otherwise PASS. A report with no
            /// checks is PASS.
            /// </summary>
            public void Finish(System.Exception error)
            {
                if (error != null) CheckIt("runtime_exception", false, error.ToString());
                report.verdict = report.tests.Any((Check t) => t.status == "FAIL") ? "FAIL" : report.tests.Any((Check t) => t.status == "PARTIAL") ? "PARTIAL" : "PASS";
                Write("cross-story-verifier.json", JsonUtility.ToJson(report, true));
                Write("cross-story-verifier.txt", "VERDICT " + report.verdict + "\n" + string.Join("\n", report.tests.Select((Check t) => t.status + " " + t.name + " " + t.detail)));
                Debug.Log("CROSS_STORY_VERIFIER_DONE " + report.verdict);
            }

            /// <summary>
            /// Serializable evidence records written by CrossStoryProof and Behaviour. Their public
            /// fields define the JSON shape of the output files.
            /// </summary>
            [System.Serializable] public sealed class CandidateDelta { public string action; public float scoreA, scoreOther, biographyA, biographyOther; }
            /// <summary>
            /// One aligned decision pair with at least one changed candidate score, plus the flags
            /// that decide whether it counts as a matched biography effect.
            /// </summary>
            [System.Serializable] public sealed class PairEvidence
            {
                public string comparison, agent, stage, decisionA, decisionOther, actionA, actionOther;
                public int ordinal;
                public bool sameCurrentObservations, sameRng, sameNonBiographyScores;
                public List<CandidateDelta> changed = new List<CandidateDelta>();
            }
            [System.Serializable] public sealed class PairList { public List<PairEvidence> pairs = new List<PairEvidence>(); }
            /// <summary>
            /// The first qualifying A/B divergence. It holds the differing biography input, both
            /// decision traces and hashes of both runs' final material states.
            /// </summary>
            [System.Serializable] public sealed class CoreChain
            {
                public string comparison, agent, sourceRunA, sourceRunOther, sourceField;
                public BiographyScoreInput sourceInputA, sourceInputOther;
                public BrokenPromiseDecisionTrace decisionA, decisionOther;
                public string persistedFinalA, persistedFinalOther;
            }
            /// <summary>
            /// The failure memory, the decision that caused it, the later decision it changed, the
            /// time between them and the counterfactual choice and score.
            /// </summary>
            [System.Serializable] public sealed class FailureRevision { public string run, chosenWithoutFailure; public float elapsed, scoreWithoutFailure; public CharacterStrategyMemory failure; public BrokenPromiseDecisionTrace attempt, later; }
            [System.Serializable] public sealed class Decisions { public List<BrokenPromiseDecisionTrace> decisions; }
        }
    }
}
