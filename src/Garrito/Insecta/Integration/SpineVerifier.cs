/*
 * Runs a fixed verification suite against the scenario and living simulation, then writes evidence
 * files and a pass/fail report into app.Output. Run steps a Runner through nested enumerators, and
 * Runner.Suite sets the order. Variants A, B and C each get a fresh fixture, Horizon fixed ticks
 * and an End pass that hashes and checks the final state. After that come cross-variant isolation
 * checks, an exact replay of A, save/load persistence tests and rejection of corrupted snapshots.
 * Runner keeps per-variant initial and final JSON between these steps, and later steps read what
 * earlier steps stored or wrote to disk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Garrito.Insecta.Integration
{
    public static class SpineVerifier
    {
        /// <summary>
        /// Every world, living and runtime tick uses this fixed step, so a Horizon run covers 9000
        /// × 0.02 = 180 simulated seconds.
        /// </summary>
        const float Dt = .02f;
        const int Horizon = 9000;

        [Serializable] public sealed class Check { public string name, status, detail; }
        /// <summary>
        /// One record per fixture. Tick accumulates its counters (maxStep, discontinuities, remote
        /// counts, stageMutations) as the run proceeds, and End fills in the hashes and totals from
        /// the final state.
        /// </summary>
        [Serializable] public sealed class RunEvidence
        {
            public string variant, initialHash, finalHash, decisionPathHash, materialCarryHash, convergenceHash, status;
            public int ticks, stages, events, decisions, delivered, failedMessages, pendingMessages, relationshipEdges, remoteMessages, remoteObservations, remoteActions, stageMutations, discontinuities, activeAgents, revisionCount, resistanceCount, failures;
            /// <summary>
            /// maxResourceError is the largest absolute gap between Account() and the initial water
            /// total seen on any tick.
            /// </summary>
            public float time, maxStep, maxResourceError, reservoir, refuge, consumed;
            public List<string> stageIds = new List<string>(), examples = new List<string>();
        }
        [Serializable] public sealed class Report
        {
            /// <summary>
            /// The verdict stays PENDING until Finish, which sets it only to FAIL or PARTIAL.
            /// </summary>
            public string build = "INSECTA BEHAVIOURAL HARNESS v15", verdict = "PENDING", scope = "Deterministic bounded six-agent prototype; no full Agent Mind, biological fidelity, self-model or IMAGO claim.";
            public List<Check> tests = new List<Check>();
            public List<RunEvidence> runs = new List<RunEvidence>();
        }
        /// <summary>
        /// Wrapper types give JsonUtility an object at the top level, because it cannot serialize a
        /// bare list.
        /// </summary>
        [Serializable] public sealed class LedgerExport { public List<LivingEvent> events; }
        [Serializable] public sealed class CompareExport { public List<RunEvidence> runs; }

        /// <summary>
        /// Drives the suite as a trampoline over a stack of enumerators. Any yielded IEnumerator is
        /// pushed and stepped inline, so nested steps such as Steps, RunScenario and Persistence
        /// run in order, while the outer caller only receives plain items like null.
        /// </summary>
        public static IEnumerator Run(BodyIntegrationApp app)
        {
            var r = new Runner(app);
            var stack = new Stack<IEnumerator>(); stack.Push(r.Execute());
            Exception error = null;
            while (stack.Count > 0)
            {
                bool again = false; object item = null;
                // Only MoveNext and Current sit inside the try, because C# forbids yield return
                // inside a try block that has a catch clause.
                try { again = stack.Peek().MoveNext(); if (again) item = stack.Peek().Current; }
                catch (Exception ex) { error = ex; }
                // After the first exception the whole stack is abandoned: later steps never run
                // and Finish records the error.
                if (error != null) break;
                if (!again) { stack.Pop(); continue; }
                if (item is IEnumerator child) stack.Push(child); else yield return item;
            }
            // Finish runs on both normal completion (error null) and failure, so a report file is
            // always written once the loop ends.
            r.Finish(error);
        }

        /// <summary>
        /// Holds state shared across the whole suite. active is replaced by each Fixture call and
        /// mutated by Tick and End, and initials and finals are keyed by variant name for later
        /// comparison.
        /// </summary>
        sealed class Runner
        {
            readonly BodyIntegrationApp app;
            ScenarioRuntime runtime;
            RunEvidence active;
            /// <summary>
            /// Set by the first Fixture call only; every later fixture is compared against this
            /// exact string.
            /// </summary>
            string frozen;
            /// <summary>
            /// Counts ticks since the last yield. It is shared by Steps and Persistence's budget
            /// loop, so the 100-tick cadence carries across calls.
            /// </summary>
            int frame;
            readonly Report report = new Report();
            Dictionary<string, string> finals = new Dictionary<string, string>(), initials = new Dictionary<string, string>();
            Dictionary<string, LivingState> states = new Dictionary<string, LivingState>();

            public Runner(BodyIntegrationApp app) { this.app = app; }
            /// <summary>
            /// Lowercase 64-character hex SHA-256 of the UTF-8 text; a null value is hashed as an
            /// empty string.
            /// </summary>
            static string Hash(string value) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""))).Replace("-", "").ToLowerInvariant(); }
            /// <summary>
            /// Every check is both appended to the report and logged with the SPINE_VERIFY prefix;
            /// External entries are neither logged nor treated as failures.
            /// </summary>
            void CheckIt(string name, bool pass, string detail) { report.tests.Add(new Check { name = name, status = pass ? "PASS" : "FAIL", detail = detail }); Debug.Log("SPINE_VERIFY " + name + " " + (pass ? "PASS" : "FAIL") + " " + detail); }
            void External(string name, string detail) { report.tests.Add(new Check { name = name, status = "EXTERNAL", detail = detail }); }
            /// <summary>
            /// Overwrites the named file in app.Output on each call, so a later run of the same
            /// variant replaces earlier output.
            /// </summary>
            void Write(string name, string value) { File.WriteAllText(System.IO.Path.Combine(app.Output, name), value); }

            /// <summary>
            /// Order matters here. The living fixture is reset first, and the runtime is built on
            /// the current world, zone and living objects. The frozen T0 is compared before Restart
            /// applies the variant. The initial snapshot is taken after Restart, so it holds the
            /// variant's own starting state.
            /// </summary>
            void Fixture(string variant)
            {
                app.BeginLivingFixture(); app.Verifying = true;
                runtime = new ScenarioRuntime(app.World, app.Zone, app.Living);
                // Suite calls Fixture("A") again for the replay and persistence steps, so those
                // calls add further A_frozen_T0_identical checks.
                if (frozen == null) { frozen = runtime.FrozenT0; Write("spine-frozen-T0.json", frozen); }
                else CheckIt(variant + "_frozen_T0_identical", runtime.FrozenT0 == frozen, "Exact serialized original fixture, same RNG and world.");
                runtime.Restart(variant);
                // The replay and persistence fixtures also create evidence objects, but only
                // RunScenario's End adds them to report.runs.
                active = new RunEvidence { variant = variant };
                initials[variant] = runtime.InitialSnapshotJson;
                active.initialHash = Hash(initials[variant]);
                Write("spine-" + variant + "-initial.json", initials[variant]);
            }

            /// <summary>
            /// Sums every place water can be. A transfer such as 0.5 from the reservoir to an agent
            /// leaves the total unchanged, while water created or lost anywhere shows up as drift
            /// from initialWater.
            /// </summary>
            float Account()
            {
                var l = app.Living.State;
                return app.World.Reservoir + app.World.Drained + l.refugeWater + l.playerWater + l.consumed + l.agents.Sum(a => a.water);
            }

            /// <summary>
            /// Advances world, living and runtime in that order, then audits the tick. Positions
            /// are recorded before any tick, and events are scanned from the count taken before the
            /// world tick, so everything appended this step is examined.
            /// </summary>
            void Tick()
            {
                var l = app.Living.State;
                var before = l.agents.ToDictionary(a => a.id, a => a.position);
                int eventStart = l.events.Count;
                app.World.Tick(Dt);
                app.Living.Tick(Dt);
                string oldStage = runtime.State.stageId;
                // Captured after the living tick and just before runtime.Tick, so the comparison
                // below isolates what the runtime's own tick did to agents.
                string agentsBefore = runtime.State.status == "running" || runtime.State.status == "failed-but-advanced" ? string.Join("|", l.agents.Select(a => JsonUtility.ToJson(a))) : "";
                int payloadStart = l.events.Count;
                runtime.Tick(Dt);
                // Counts a mutation only when the stage id changed during runtime.Tick and that
                // same call either appended living events or changed any agent's JSON.
                if (oldStage != runtime.State.stageId && (payloadStart != l.events.Count || agentsBefore != string.Join("|", l.agents.Select(a => JsonUtility.ToJson(a))))) active.stageMutations++;
                active.ticks++; frame++;
                foreach (var a in l.agents)
                {
                    // Assumes agent ids are unique and no agent appears during the tick:
                    // ToDictionary throws on duplicate ids and the indexer throws on an unknown
                    // id.
                    float d = Vector3.Distance(a.position, before[a.id]);
                    active.maxStep = Mathf.Max(active.maxStep, d);
                    // A jump above 0.018 in one 0.02 s step (0.9 units per second), or a NaN or
                    // infinite distance, counts as a discontinuity.
                    if (float.IsNaN(d) || float.IsInfinity(d) || d > .018f) active.discontinuities++;
                }
                active.maxResourceError = Mathf.Max(active.maxResourceError, Mathf.Abs(Account() - l.initialWater));
                if (!active.stageIds.Contains(runtime.State.stageId)) active.stageIds.Add(runtime.State.stageId);
                foreach (var e in l.events.Skip(eventStart))
                {
                    if (e.action == "MessageReceived")
                    {
                        // The message is found by an id followed by a space at the start of the
                        // event detail. Receipt counts as remote if the message or either party is
                        // missing, the parties are over 1.38 apart, the segment is blocked, or
                        // receipt precedes the due time by more than 0.001.
                        var msg = l.messages.FirstOrDefault(x => e.detail.StartsWith(x.id + " "));
                        var recipient = l.agents.FirstOrDefault(a => a.id == e.actor); var sender = msg == null ? null : l.agents.FirstOrDefault(a => a.id == msg.sender);
                        if (msg == null || recipient == null || sender == null || Vector3.Distance(recipient.position, sender.position) > 1.38f || !LivingNavigation.SegmentClear(recipient.position, sender.position) || l.time + .001f < msg.due) active.remoteMessages++;
                    }
                    if (e.action == "AuthorityAcknowledged" || e.action == "MaintenanceAttemptFailed" || e.action == "MaintenanceStabilized")
                    {
                        // Authority acknowledgement is measured against the checkpoint and
                        // maintenance actions against the pump, with a 0.27 radius and a clear
                        // segment.
                        var a = l.agents.FirstOrDefault(x => x.id == e.actor); var place = e.action == "AuthorityAcknowledged" ? LivingNavigation.Checkpoint : LivingNavigation.Pump;
                        if (a == null || Vector3.Distance(a.position, place) > .27f || !LivingNavigation.SegmentClear(a.position, place)) active.remoteActions++;
                    }
                    if (e.action == "MaintenanceObserved")
                    {
                        var a = l.agents.FirstOrDefault(x => x.id == e.actor);
                        if (a == null || Vector3.Distance(a.position, LivingNavigation.Pump) > 1.38f || !LivingNavigation.SegmentClear(a.position, LivingNavigation.Pump)) active.remoteObservations++;
                    }
                    if (e.action == "Observation")
                    {
                        // The target is picked by detail prefix. Observations whose detail matches
                        // none of the listed prefixes get no target and are never counted as
                        // remote.
                        Vector3? target = null; if (e.detail.StartsWith("Local pump") || e.detail.StartsWith("Visible accessible reservoir") || e.detail.StartsWith("Local inspection")) target = LivingNavigation.Pump;
                        if (e.detail.StartsWith("Visible refuge")) target = LivingNavigation.Refuge; if (e.detail.StartsWith("Local checkpoint notice")) target = LivingNavigation.Checkpoint;
                        if (e.detail.StartsWith("Visible stalled spindle") || e.detail.StartsWith("Visible closed bypass") || e.detail.StartsWith("Arrived to find test leak")) target = LivingNavigation.Pump;
                        var a = l.agents.FirstOrDefault(x => x.id == e.actor);
                        if (a != null && target.HasValue && (Vector3.Distance(a.position, target.Value) > 1.38f || !LivingNavigation.SegmentClear(a.position, target.Value))) active.remoteObservations++;
                    }
                }
            }

            /// <summary>
            /// Yields null whenever the shared frame counter reaches 100. A call of 600 ticks
            /// therefore yields six times if frame starts at 0, but fewer or more yields happen at
            /// the edges when earlier ticks left frame non-zero.
            /// </summary>
            IEnumerator Steps(int n)
            { for (int i = 0; i < n; i++) { Tick(); if (frame >= 100) { frame = 0; yield return null; } } }

            /// <summary>
            /// A valid ledger has ids e0000001, e0000002 … in exact sequence, times that never
            /// decrease, and non-null causes that each name an earlier event. For example, a third
            /// event must be e0000003, and a cause of e0000005 there fails. An empty ledger passes
            /// with zero events.
            /// </summary>
            bool LedgerValid(LivingState s, out string issue)
            {
                var seen = new HashSet<string>(); float last = -1;
                foreach (var e in s.events)
                {
                    if (e.id != "e" + (seen.Count + 1).ToString("D7") || e.time < last || e.causes == null) { issue = "bad event " + e.id; return false; }
                    foreach (var c in e.causes) if (!seen.Contains(c)) { issue = e.id + " bad parent " + c; return false; }
                    seen.Add(e.id); last = e.time;
                }
                issue = "all " + seen.Count + " events unique, ordered, parents earlier"; return true;
            }
            /// <summary>
            /// Fingerprint of carried material state. Floats use "R" round-trip format so any bit
            /// difference changes the hash. Beliefs are sorted by topic, so their list order is
            /// ignored, while relationship order still matters.
            /// </summary>
            string Material(LivingState s) => string.Join("|", s.agents.Select(a => a.id + ":" + a.water.ToString("R") + ":" + a.injury.ToString("R") + ":" + string.Join(";", a.beliefs.OrderBy(b => b.topic).Select(b => b.topic + ":" + b.value.ToString("R") + ":" + b.confidence.ToString("R") + ":" + b.source)) + ":" + string.Join(";", a.relationships.Select(r => r.other + ":" + r.trust.ToString("R") + ":" + r.debt.ToString("R")))))
                + "|" + s.refugeWater.ToString("R") + "|" + s.consumed.ToString("R") + "|" + s.world.reservoir.ToString("R") + "|" + s.routeRestricted;
            /// <summary>
            /// The same per-agent and pool data as Material, but without beliefs or the route flag,
            /// so Isolation can compare resources and trust on their own.
            /// </summary>
            string SocialResources(LivingState s) => string.Join("|", s.agents.Select(a => a.id + ":" + a.water.ToString("R") + ":" + a.injury.ToString("R") + ":" + string.Join(";", a.relationships.Select(r => r.other + ":" + r.trust.ToString("R") + ":" + r.debt.ToString("R"))))) + "|" + s.refugeWater.ToString("R") + "|" + s.consumed.ToString("R") + "|" + s.world.reservoir.ToString("R");
            /// <summary>
            /// Miro's sabotage confidence is replaced by a fixed marker, so the single scalar that
            /// variant B changes at T0 cannot on its own make A and B differ here.
            /// </summary>
            string LearnedClaims(LivingState s) => string.Join("|", s.agents.Select(a => a.id + ":" + string.Join(";", a.beliefs.OrderBy(b => b.topic).Select(b => b.topic + ":" + b.value.ToString("R") + ":" + (a.id == "miro" && b.topic == "sabotage" ? "declared-input-excluded" : b.confidence.ToString("R")) + ":" + b.source))));
            /// <summary>
            /// Decision sequence as actor plus the first word of each Decision detail, in ledger
            /// order.
            /// </summary>
            string Path(LivingState s) => string.Join("|", s.events.Where(e => e.action == "Decision").Select(e => e.actor + ":" + e.detail.Split(' ')[0]));

            /// <summary>
            /// Records hashes and totals, writes the first convergence record to disk for
            /// Isolation, runs the per-variant checks, writes the state files, and only then adds
            /// the evidence to report.runs, which Suite indexes by position.
            /// </summary>
            void End()
            {
                var s = app.Living.State; var json = runtime.SaveJson(); finals[active.variant] = json; states[active.variant] = JsonUtility.FromJson<LivingState>(app.Living.SaveJson());
                active.finalHash = Hash(json); active.decisionPathHash = Hash(Path(s)); active.materialCarryHash = Hash(Material(s)); active.time = s.time; active.events = s.events.Count; active.stages = active.stageIds.Count; active.status = runtime.State.status;
                // activeAgents is the number of distinct actors that made at least one Decision.
                active.decisions = s.events.Count(e => e.action == "Decision"); active.activeAgents = s.events.Where(e => e.action == "Decision").Select(e => e.actor).Distinct().Count(); active.delivered = s.messages.Count(m => m.status == "received"); active.failedMessages = s.messages.Count(m => m.status == "failed"); active.pendingMessages = s.messages.Count(m => m.status == "pending");
                // An edge is a distinct actor plus first detail word among RelationshipChange
                // events that have at least one cause.
                active.relationshipEdges = s.events.Where(e => e.action == "RelationshipChange" && e.causes.Count > 0).Select(e => e.actor + ":" + e.detail.Split(' ')[0]).Distinct().Count();
                // Because && binds tighter than ||, resistance counts BeliefRevision events
                // containing "Retained" plus every BeliefResisted event.
                active.revisionCount = s.events.Count(e => e.action == "BeliefRevision" && !e.detail.Contains("Retained")); active.resistanceCount = s.events.Count(e => e.action == "BeliefRevision" && e.detail.Contains("Retained") || e.action == "BeliefResisted"); active.failures = s.events.Count(e => e.action == "ActionFailed" || e.action == "MaintenanceAttemptFailed");
                active.reservoir = app.World.Reservoir; active.refuge = s.refugeWater; active.consumed = s.consumed; active.convergenceHash = Hash(string.Join("|", runtime.State.convergences.Select(x => x.carryHash)));
                // Only the first convergence record is written. With none, "{}" parses to a record
                // with an empty livingJson, which Isolation reports as missing convergence.
                Write("spine-" + active.variant + "-convergence.json", runtime.State.convergences.Count > 0 ? JsonUtility.ToJson(runtime.State.convergences[0], true) : "{}");
                // At most 12 examples are kept, in ledger order, each listing its parent ids.
                foreach (var e in s.events.Where(e => e.action == "RelationshipChange" || e.action == "BeliefResisted" || e.action == "ActionFailed" || e.action == "MaintenanceAttemptFailed").Take(12)) active.examples.Add(e.id + " " + e.actor + " " + e.action + " " + e.detail + " parents=" + string.Join(",", e.causes));

                CheckIt(active.variant + "_four_data_stages", active.stages >= 4, "stages=" + string.Join(",", active.stageIds) + " status=" + active.status);
                CheckIt(active.variant + "_six_autonomous_agents", active.activeAgents == 6 && !s.events.Any(e => e.actor == "player"), "active=" + active.activeAgents + " no player events");
                CheckIt(active.variant + "_ledger", LedgerValid(s, out string ledgerIssue), ledgerIssue);
                CheckIt(active.variant + "_resource_conservation", active.maxResourceError < .0002f, "maximum tick error=" + active.maxResourceError);
                CheckIt(active.variant + "_continuous_single_bodies", active.discontinuities == 0, "max displacement per .02s=" + active.maxStep);
                CheckIt(active.variant + "_local_voice_and_observation", active.remoteMessages == 0 && active.remoteObservations == 0 && active.delivered > 0, "remote messages=" + active.remoteMessages + " remote observations=" + active.remoteObservations + " delivered=" + active.delivered);
                // Every message needs a sent event whose action is MessageSent, a source event id
                // that exists with any action, and a non-empty source.
                CheckIt(active.variant + "_message_provenance", s.messages.All(m => s.events.Any(e => e.id == m.sentEvent && e.action == "MessageSent") && s.events.Any(e => e.id == m.sourceEvent) && !string.IsNullOrEmpty(m.source)), "all sent/source IDs resolve, original source retained");
                CheckIt(active.variant + "_directional_social_consequences", active.relationshipEdges >= 3, "distinct changed edges=" + active.relationshipEdges);
                CheckIt(active.variant + "_belief_revision_and_resistance", active.revisionCount > 0 && active.resistanceCount > 0, "revision=" + active.revisionCount + " resistance=" + active.resistanceCount);
                CheckIt(active.variant + "_convergence_reached", runtime.State.convergences.Count > 0, "records=" + runtime.State.convergences.Count);
                var failed = s.events.Where(e => e.action == "MaintenanceAttemptFailed").ToList();
                // Requires the full causal chain: at least one failed maintenance attempt, a
                // scenario StageFailureAdvanced event caused by one of those failures, and a
                // MaintenanceStabilized event also caused by one.
                CheckIt(active.variant + "_failure_new_cause", failed.Count > 0 && runtime.State.events.Any(e => e.kind == "StageFailureAdvanced" && e.causes.Any(c => failed.Any(f => f.id == c))) && s.events.Any(e => e.action == "MaintenanceStabilized" && e.causes.Any(c => failed.Any(f => f.id == c))), "failed probe -> stage failure advance -> containment with failure causal parent");
                // Each final agent is matched by id against the variant's initial snapshot. First
                // throws if no initial agent has that id, which ends the suite through Run's
                // catch.
                CheckIt(active.variant + "_identity_continuity", s.agents.All(x => { var i = JsonUtility.FromJson<LivingState>(JsonUtility.FromJson<ScenarioSnapshot>(initials[active.variant]).livingJson).agents.First(y => y.id == x.id); return x.name == i.name && x.species == i.species && x.empathy == i.empathy && x.skepticism == i.skepticism && x.curiosity == i.curiosity && string.Join(",", x.drives) == string.Join(",", i.drives); }), "names, species, continuous personality priors, drives preserved across all stages");
                CheckIt(active.variant + "_stage_never_mutates_agents", active.stageMutations == 0, "stage transitions preserve full agent JSON and living ledger");
                CheckIt(active.variant + "_physical_action_locality", active.remoteActions == 0, "invalid remote access/probe/containment=" + active.remoteActions);
                CheckIt(active.variant + "_delayed_failure_cost", runtime.Context.leakedWater > 0, "finite residual leak after failure=" + runtime.Context.leakedWater);
                // Every Decision must have a cause, contain "candidates=", and contain its own
                // first word followed by a colon somewhere in the detail.
                CheckIt(active.variant + "_candidate_owned_decisions", s.events.Where(e => e.action == "Decision").All(e => e.causes.Count > 0 && e.detail.Contains("candidates=") && e.detail.Contains(e.detail.Split(' ')[0] + ":")), "every choice records bounded candidates and prior causal evidence");
                Write("spine-" + active.variant + "-final.json", json); Write("spine-" + active.variant + "-living-final.json", app.Living.SaveJson()); Write("spine-" + active.variant + "-ledger.json", JsonUtility.ToJson(new LedgerExport { events = s.events }, true));
                Write("spine-" + active.variant + "-scenario-ledger.json", JsonUtility.ToJson(runtime.State, true)); Write("spine-" + active.variant + "-carry.json", JsonUtility.ToJson(runtime.CaptureCarry(), true));
                report.runs.Add(active);
            }

            IEnumerator RunScenario(string name)
            { Fixture(name); yield return Steps(Horizon); End(); }

            /// <summary>
            /// After 600 ticks, it keeps ticking until some message is pending, so the save covers
            /// in-flight state. It then checks that loading gives an exact round trip, that 400
            /// ticks after the load match an uninterrupted 400-tick control, and that corrupt input
            /// is rejected without changing state.
            /// </summary>
            IEnumerator Persistence()
            {
                Fixture("A"); yield return Steps(600);
                // budget-- > 0 allows at most 2200 extra ticks; the loop also stops on the first
                // tick where any message is pending.
                int budget = 2200; while (app.Living.State.messages.All(m => m.status != "pending") && budget-- > 0) { Tick(); if (frame >= 100) { frame = 0; yield return null; } }
                string saved = runtime.SaveJson(); Write("spine-save-midrun.json", saved);
                CheckIt("save_fixture_pending_message", app.Living.State.messages.Any(m => m.status == "pending"), "pending=" + app.Living.State.messages.Count(m => m.status == "pending") + " stage=" + runtime.State.stageId);
                yield return Steps(400); string control = runtime.SaveJson();
                bool accepted = runtime.LoadJson(saved);
                CheckIt("save_exact_roundtrip", accepted && runtime.SaveJson() == saved, "whole runtime+living+world+RNG+carry envelope exact equality");
                yield return Steps(400); CheckIt("save_continuation_exact", runtime.SaveJson() == control, "400 fixed .02s ticks match uninterrupted serialized control");
                string after = runtime.SaveJson();
                // Four bad inputs: a lone brace, an empty object, the saved text with its version
                // token changed, and the saved text cut to half its length.
                string[] corrupt = { "{", "{}", after.Replace("\"version\":15", "\"version\":999"), after.Substring(0, after.Length / 2) };
                for (int i = 0; i < corrupt.Length; i++)
                {
                    bool ok = runtime.LoadJson(corrupt[i]);
                    // The name suffix is the current test count, which grows with each check, so
                    // every corrupt case gets a distinct name.
                    CheckIt("corrupt_atomic_reject_" + report.tests.Count, !ok && runtime.SaveJson() == after, "accepted=" + ok + " unchanged=" + (runtime.SaveJson() == after));
                }
            }

            /// <summary>
            /// Relies on the A, B and C initial snapshots and on the convergence files End wrote.
            /// For B and C it puts the single changed scalar back to A's value and recomputes the
            /// checksum, then requires the whole snapshot to serialize byte-identical to A's. That
            /// proves the variant differs in nothing else.
            /// </summary>
            void Isolation()
            {
                var snapA = JsonUtility.FromJson<ScenarioSnapshot>(initials["A"]); var snapB = JsonUtility.FromJson<ScenarioSnapshot>(initials["B"]); var snapC = JsonUtility.FromJson<ScenarioSnapshot>(initials["C"]);
                var livingA = JsonUtility.FromJson<LivingState>(snapA.livingJson); var livingB = JsonUtility.FromJson<LivingState>(snapB.livingJson);
                float originalScalar = livingA.agents.Find(x => x.id == "miro").beliefs.Find(x => x.topic == "sabotage").confidence;
                var livingBScalar = livingB.agents.Find(x => x.id == "miro").beliefs.Find(x => x.topic == "sabotage"); float divergedScalar = livingBScalar.confidence;
                livingBScalar.confidence = originalScalar; snapB.livingJson = JsonUtility.ToJson(livingB); snapB.checksum = ScenarioRuntime.SnapshotChecksum(snapB);
                // Values are compared with a 0.000001 tolerance, because float fields may not hold
                // the decimal literals exactly.
                CheckIt("B_exact_one_scalar_T0_delta", Mathf.Abs(originalScalar - .62f) < .000001f && Mathf.Abs(divergedScalar - .15f) < .000001f && JsonUtility.ToJson(snapA) == JsonUtility.ToJson(snapB), "Miro sabotage confidence .62 -> .15; normalize sole scalar then entire snapshot byte-identical");
                float divergedC = snapC.context.authorityLegitimacy; snapC.context.authorityLegitimacy = snapA.context.authorityLegitimacy; snapC.checksum = ScenarioRuntime.SnapshotChecksum(snapC);
                CheckIt("C_exact_one_scalar_T0_delta", Mathf.Abs(divergedC - .1f) < .000001f && JsonUtility.ToJson(snapA) == JsonUtility.ToJson(snapC), "authority legitimacy .85 -> .1; normalize sole scalar then entire snapshot byte-identical");
                foreach (var other in new[] { "B", "C" })
                {
                    // The records are read back from disk rather than from runtime state, because
                    // the runtime has since been rebuilt for later variants.
                    var ca = JsonUtility.FromJson<ScenarioConvergenceRecord>(File.ReadAllText(System.IO.Path.Combine(app.Output, "spine-A-convergence.json"))); var co = JsonUtility.FromJson<ScenarioConvergenceRecord>(File.ReadAllText(System.IO.Path.Combine(app.Output, "spine-" + other + "-convergence.json")));
                    if (ca != null && co != null && !string.IsNullOrEmpty(ca.livingJson) && !string.IsNullOrEmpty(co.livingJson))
                    {
                        var la = JsonUtility.FromJson<LivingState>(ca.livingJson); var lo = JsonUtility.FromJson<LivingState>(co.livingJson);
                        var carryA = JsonUtility.FromJson<BehaviouralCarryState>(ca.carryJson); var carryO = JsonUtility.FromJson<BehaviouralCarryState>(co.carryJson);
                        // Material convergence needs the same convergence id and different
                        // decision paths, plus a difference in social resources, learned claims
                        // (with the B scalar masked) or the carried access list.
                        bool path = Path(la) != Path(lo); bool current = SocialResources(la) != SocialResources(lo) || LearnedClaims(la) != LearnedClaims(lo) || string.Join("|", carryA.context.access.Select(x => x.agent + ":" + x.mode + ":" + x.attention)) != string.Join("|", carryO.context.access.Select(x => x.agent + ":" + x.mode + ":" + x.attention));
                        CheckIt(other + "_material_convergence", ca.id == co.id && path && current, "same convergence=" + ca.id + " different choice histories=" + path + " different carried resources/trust/beliefs/access=" + current);
                    }
                    else CheckIt(other + "_material_convergence", false, "missing convergence");
                }
            }

            /// <summary>
            /// Each mutation recomputes the checksum, so rejection has to come from semantic
            /// validation rather than the envelope. It runs on the runtime as Persistence left it
            /// and requires the saved JSON to stay unchanged after every rejected load.
            /// </summary>
            void SemanticCorruption()
            {
                string stable = runtime.SaveJson();
                Action<string, Action<ScenarioSnapshot>> mutate = (name, act) =>
                {
                    // Each case parses a fresh copy of the stable snapshot, so mutations never
                    // build on one another.
                    var snap = JsonUtility.FromJson<ScenarioSnapshot>(stable); act(snap); snap.checksum = ScenarioRuntime.SnapshotChecksum(snap);
                    bool accepted = runtime.LoadJson(JsonUtility.ToJson(snap));
                    CheckIt(name, !accepted && runtime.SaveJson() == stable, "valid envelope checksum, semantically invalid data; rejected=" + !accepted + " atomic=" + (runtime.SaveJson() == stable));
                };
                mutate("invalid_stage_atomic", s => s.runtime.stageId = "MISSING");
                mutate("invalid_authority_atomic", s => s.context.authorityLegitimacy = -1);
                mutate("invalid_scenario_parent_atomic", s => s.runtime.events[0].causes.Add("e9999999"));
                mutate("forged_failure_parent_atomic", s => s.context.failureEvent = "e0000001");
                // If the access list is empty, an entry is added instead, so the case still
                // carries a forged event id.
                mutate("forged_access_provenance_atomic", s => { if (s.context.access.Count == 0) s.context.access.Add(new SpineAccess { agent = "mara", mode = "request-access", attention = 0, eventId = "e0000001" }); else s.context.access[0].eventId = "e0000001"; });
                // With no convergence records, this case falls back to an invalid stage id so it
                // still expects rejection.
                mutate("forged_convergence_carry_atomic", s => { if (s.runtime.convergences.Count > 0) { s.runtime.convergences[0].carryJson = "{}"; s.runtime.convergences[0].carryHash = ScenarioRuntime.Hash("{}"); } else s.runtime.stageId = "MISSING"; });
                mutate("invalid_agent_position_atomic", s => { var l = JsonUtility.FromJson<LivingState>(s.livingJson); l.agents[0].position = new Vector3(float.NaN, 0, 0); s.livingJson = JsonUtility.ToJson(l); });
                mutate("invalid_resource_atomic", s => { var l = JsonUtility.FromJson<LivingState>(s.livingJson); l.refugeWater += 1; s.livingJson = JsonUtility.ToJson(l); });
            }

            /// <summary>
            /// Order matters. The three scenario runs fill report.runs[0..2], initials, finals and
            /// the convergence files that Isolation and the divergence checks read. The A replay
            /// compares against finals["A"], and SemanticCorruption uses the runtime left by
            /// Persistence.
            /// </summary>
            IEnumerator Suite()
            {
                yield return RunScenario("A"); yield return RunScenario("B"); yield return RunScenario("C");
                Isolation();
                var A = report.runs[0]; var B = report.runs[1]; var C = report.runs[2];
                CheckIt("B_material_path_divergence", A.decisionPathHash != B.decisionPathHash && A.materialCarryHash != B.materialCarryHash, "A/B path=" + A.decisionPathHash + "/" + B.decisionPathHash + " carry=" + A.materialCarryHash + "/" + B.materialCarryHash);
                CheckIt("C_material_path_divergence", A.decisionPathHash != C.decisionPathHash && A.materialCarryHash != C.materialCarryHash, "A/C path=" + A.decisionPathHash + "/" + C.decisionPathHash + " carry=" + A.materialCarryHash + "/" + C.materialCarryHash);
                CheckIt("convergence_histories_differ", A.convergenceHash != B.convergenceHash && A.convergenceHash != C.convergenceHash, "raw convergence evidence differs; semantic material check separately");
                // Replaying A from a fresh fixture must reproduce the stored final snapshot byte
                // for byte after 9000 ticks.
                Fixture("A"); yield return Steps(Horizon); CheckIt("same_seed_same_input_replay", runtime.SaveJson() == finals["A"], "full snapshot exact byte equality after " + Horizon + " ticks");
                yield return Persistence(); SemanticCorruption();
                External("source_semantic_red_team", "See separate independent source review; verifier does not certify itself as scenario author.");
                External("legacy_regression_reports", "Coordinator verifies v12/v13/v14 raw current reports and immutable legacy hashes.");
                Write("spine-comparison.json", JsonUtility.ToJson(new CompareExport { runs = report.runs }, true));
                // Floats are written with "R" so the CSV keeps the same values the hashes were
                // built from.
                Write("spine-comparison.csv", "run,time,stages,status,decisions,delivered,failedMessages,relationshipEdges,maxResourceError,pathHash,carryHash\n" + string.Join("\n", report.runs.Select(r => r.variant + "," + r.time.ToString("R") + "," + r.stages + "," + r.status + "," + r.decisions + "," + r.delivered + "," + r.failedMessages + "," + r.relationshipEdges + "," + r.maxResourceError.ToString("R") + "," + r.decisionPathHash + "," + r.materialCarryHash)));
            }
            public IEnumerator Execute() { return Suite(); }
            /// <summary>
            /// Adds a failing runtime_exception check when an exception ended the suite. The
            /// verdict is FAIL if any check failed and otherwise PARTIAL, and both report files are
            /// written either way.
            /// </summary>
            public void Finish(Exception ex)
            {
                if (ex != null) CheckIt("runtime_exception", false, ex.ToString());
                report.verdict = report.tests.Any(t => t.status == "FAIL") ? "FAIL" : "PARTIAL"; Write("spine-verifier.json", JsonUtility.ToJson(report, true)); Write("spine-verifier.txt", "VERDICT " + report.verdict + "\n" + string.Join("\n", report.tests.Select(t => t.status + " " + t.name + " " + t.detail))); Debug.Log("SPINE_VERIFIER_DONE " + report.verdict);
            }
        }
    }
}
