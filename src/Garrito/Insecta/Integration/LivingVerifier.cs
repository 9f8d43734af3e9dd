/*
 * Runs a fixed-step verification suite against a live BodyIntegrationApp as a Unity coroutine and
 * writes the pass, fail and external results to JSON and text reports in the app's output folder.
 * Run drives the nested coroutines of the suite with an explicit stack, so an exception from any
 * depth is caught, stops the suite, and is passed to Runner.Finish, which records it, sets the
 * verdict and resets the app. The Runner plays scenario A with no player action, then B and C with
 * player travel and interventions, then save/load checks and isolated negative checks. Every
 * scenario starts in Fixture, advances through Tick in 0.02 s steps, and closes in EndScenario.
 * Tick is the only place that accumulates a scenario's motion, conservation and locality metrics,
 * so movement inside a scenario must go through it.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq;
using UnityEngine; using UnityEngine.Rendering.Universal;

namespace Garrito.Insecta.Integration
{
    public static class LivingVerifier
    {
        /// <summary>
        /// C# does not allow a yield return inside a try block that has a catch clause, so Run
        /// advances each enumerator by hand. A yielded IEnumerator is pushed and driven to
        /// completion before its parent resumes. Any other yielded value, such as null or
        /// WaitForEndOfFrame, is handed up to Unity. Finish runs whether the suite completed or
        /// threw.
        /// </summary>
        public static IEnumerator Run(BodyIntegrationApp app)
        {
            var runner = new Runner(app);
            var stack = new Stack<IEnumerator>();
            stack.Push(runner.Execute());
            Exception error = null;
            while (stack.Count > 0)
            {
                bool moved = false;
                object current = null;
                try
                {
                    // Only MoveNext and Current are inside the try block, and the yield to Unity
                    // happens outside it, as the language requires.
                    moved = stack.Peek().MoveNext();
                    if (moved) current = stack.Peek().Current;
                }
                catch (Exception e) { error = e; }
                // After an exception the loop stops at once, and no later step of the suite runs.
                if (error != null) break;
                // Popping a finished child lets its parent resume after its own yield return on
                // the next loop pass, without waiting a frame.
                if (!moved) stack.Pop();
                else if (current is IEnumerator nested) stack.Push(nested);
                else yield return current;
            }
            runner.Finish(error);
        }

        /// <summary>
        /// status is "PASS" or "FAIL" when set by Check, and "EXTERNAL" when set by External.
        /// </summary>
        [Serializable] public sealed class CheckResult
        {
            public string name;
            public string status;
            public string detail;
        }

        /// <summary>
        /// Counters and maxima are accumulated by Tick during the scenario, and the snapshot fields
        /// are filled by EndScenario. resets holds the controller's reset count at the start until
        /// EndScenario turns it into a difference.
        /// </summary>
        [Serializable] public sealed class Scenario
        {
            public string name;
            public int ticks;
            public int events;
            public int needs;
            public int resets;
            public int heroDiscontinuities;
            public int agentDiscontinuities;
            public int messageDeliveries;
            public int ownershipConflicts;
            public int remoteObservations;
            public int remoteDeliveries;
            public float time;
            public float resourceError;
            public float heroDistance;
            public float maximumHeroStep;
            public float maximumAgentStep;
            public float refugeWater;
            public float playerWater;
            public float consumed;
            public float reservoir;
            public bool pump;
            public bool arrived;
            public List<string> interventions = new List<string>();
            public List<string> traces = new List<string>();
        }

        /// <summary>
        /// Finish replaces the "PENDING" verdict with "FAIL" or "PARTIAL". No path in this class
        /// sets "PASS".
        /// </summary>
        [Serializable] public sealed class Report
        {
            public string build = "INSECTA FIRST DISTRICT LIVING v13";
            public string verdict = "PENDING";
            public List<CheckResult> tests = new List<CheckResult>();
            public List<Scenario> scenarios = new List<Scenario>();
            public string scope = "120 simulated seconds per same-seed fixture. Body regression first. No closed-app offline/body contact save claim.";
        }

        private sealed class Runner
        {
            private readonly BodyIntegrationApp app;
            private readonly Report report = new Report();
            /// <summary>
            /// This is the scenario that receives Tick's metrics. Each Fixture call replaces it.
            /// </summary>
            private Scenario active;
            private const float Dt = .02f;
            /// <summary>
            /// 6000 ticks at 0.02 s each give 120 simulated seconds per scenario.
            /// </summary>
            private const int Horizon = 6000;
            /// <summary>
            /// Counts ticks since the last coroutine yield. Steps and Travel share this counter, so
            /// a yield happens every 50 ticks no matter which helper ran them.
            /// </summary>
            private int frame;
            /// <summary>
            /// A coroutine cannot return a value, so Travel and RestEast report success here.
            /// RunScenario reads the flag after each yield return.
            /// </summary>
            private bool reached;
            /// <summary>
            /// Holds the first fixture's serialized state. Every later fixture must serialize to
            /// exactly the same string.
            /// </summary>
            private string initialJson;
            public Runner(BodyIntegrationApp a) { app = a; }
            private void Check(string name, bool pass, string detail) { report.tests.Add(new CheckResult { name = name, status = pass ? "PASS" : "FAIL", detail = detail }); Debug.Log("LIVING_VERIFY " + name + " " + (pass ? "PASS" : "FAIL") + " " + detail); }
            /// <summary>
            /// External results are not logged, and they never make the verdict FAIL, because
            /// Finish looks only for "FAIL".
            /// </summary>
            private void External(string name, string detail) { report.tests.Add(new CheckResult { name = name, status = "EXTERNAL", detail = detail }); }
            /// <summary>
            /// Sums water in the world reservoir and drained pool, the refuge, the player, the
            /// consumed total and every agent. Tick compares this sum with the state's initialWater
            /// after each step.
            /// </summary>
            private float Account()
            {
                var s = app.Living.State;
                return app.World.Reservoir + app.World.Drained + s.refugeWater + s.playerWater + s.consumed + s.agents.Sum(a => a.water);
            }
            private void Tick(Vector3 input)
            {
                var s = app.Living.State;
                // Positions are keyed by agent id before the step, so each agent's movement in
                // this tick can be measured.
                var before = s.agents.ToDictionary(a => a.id, a => a.position);
                var old = app.Controller.Body.position;
                // Events from index count onward are the ones this tick produced, and the loop
                // below reads only those.
                int count = s.events.Count;
                app.TickSimulation(Dt, input, gameplay: true);
                // Pushes transforms moved during the tick into the physics engine, so physics
                // queries made afterwards see the new positions.
                Physics.SyncTransforms();
                active.ticks++;
                frame++;
                float d = Vector3.Distance(old, app.Controller.Body.position);
                active.heroDistance += d;
                active.maximumHeroStep = Mathf.Max(active.maximumHeroStep, d);
                // At Dt 0.02, a step above 0.022 units is an average speed above 1.1 units per
                // second. A NaN or infinite distance also counts as a discontinuity.
                if (!Finite(d) || d > .022f) active.heroDiscontinuities++;
                foreach (var a in s.agents)
                {
                    float step = Vector3.Distance(a.position, before[a.id]);
                    active.maximumAgentStep = Mathf.Max(active.maximumAgentStep, step);
                    // The agent limit of 0.018 units per tick is 0.9 units per second at Dt 0.02.
                    if (!Finite(step) || step > .018f) active.agentDiscontinuities++;
                }
                // Keeps the largest absolute drift of the water total seen in any tick.
                // EndScenario requires it to stay below 1e-4.
                active.resourceError = Mathf.Max(active.resourceError, Mathf.Abs(Account() - s.initialWater));
                // This is a running maximum of the rig's counter, not a sum across ticks.
                active.ownershipConflicts = Mathf.Max(active.ownershipConflicts, app.Controller.Rig.OwnershipConflicts);
                foreach (var e in s.events.Skip(count))
                {
                    var actor = s.agents.FirstOrDefault(a => a.id == e.actor);
                    // The detail prefix chooses which location an observation refers to.
                    // Observations with any other prefix are not checked. An observation counts as
                    // remote if the actor is more than 1.37 units from that location or the
                    // straight segment to it is not clear.
                    if (e.action == "Observation" && actor != null)
                    {
                        Vector3? remote = null;
                        if (e.detail.StartsWith("Visible refuge")) remote = LivingNavigation.Refuge;
                        else if (e.detail.StartsWith("Local pump") || e.detail.StartsWith("Visible accessible reservoir") || e.detail.StartsWith("Local inspection")) remote = LivingNavigation.Pump;
                        else if (e.detail.StartsWith("Observed damaged")) remote = s.agents.First(a => a.id == "miro").position;
                        if (remote != null && (Vector3.Distance(actor.position, remote.Value) > 1.37f || !LivingNavigation.SegmentClear(actor.position, remote.Value))) active.remoteObservations++;
                    }
                    if (e.action == "MessageReceived")
                    {
                        active.messageDeliveries++;
                        var message = s.messages.FirstOrDefault(x => e.detail.StartsWith(x.id + " "));
                        // A receipt whose detail matches no message id, or whose actor is not an
                        // agent, counts as a remote delivery. continue then skips the distance
                        // test.
                        if (message == null || actor == null) { active.remoteDeliveries++; continue; }
                        var sender = s.agents.FirstOrDefault(x => x.id == message.sender);
                        // If the sender is not among the agents, the position stored on the
                        // message at sending is used instead.
                        Vector3 from = sender == null ? message.sentPosition : sender.position;
                        // A delivery is early when time plus 0.001 is still below due. For
                        // example, with due 10.0, time 9.9995 gives 10.0005, which is not below
                        // 10.0, so the delivery is accepted.
                        if (Vector3.Distance(from, actor.position) > 1.37f || !LivingNavigation.SegmentClear(from, actor.position) || s.time + .001f < message.due) active.remoteDeliveries++;
                    }
                }
            }
            private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
            /// <summary>
            /// Stops early at Horizon, so a scenario's tick count never exceeds 6000. It poses the
            /// camera and yields once every 50 ticks, which is one simulated second.
            /// </summary>
            private IEnumerator Steps(int count, Vector3 input = default)
            {
                for (int i = 0; i < count && active.ticks < Horizon; i++)
                {
                    Tick(input);
                    if (frame >= 50) { frame = 0; app.PoseCamera(1); yield return null; }
                }
            }
            /// <summary>
            /// Visits the points in order, and each point counts as reached within 0.09 units. The
            /// input is the offset times 5, clamped to length 1. This gives full input until the
            /// body is within 0.2 units, then input that shrinks with the distance.
            /// </summary>
            private IEnumerator Travel(params Vector3[] points)
            {
                // Set to true first, so an empty point list counts as a successful trip.
                reached = true;
                foreach (var p in points)
                {
                    // Each waypoint gets its own budget of up to 1800 ticks, which is 36 simulated
                    // seconds.
                    int budget = 1800;
                    while (Vector3.Distance(app.Controller.Body.position, p) > .09f && budget-- > 0 && active.ticks < Horizon)
                    {
                        Tick(Vector3.ClampMagnitude((p - app.Controller.Body.position) * 5, 1));
                        if (frame >= 50) { frame = 0; app.PoseCamera(1); yield return null; }
                    }
                    // If a waypoint runs out of budget or the run hits the horizon, the whole trip
                    // ends with reached false and the remaining waypoints are skipped.
                    if (budget <= 0 || active.ticks >= Horizon) { reached = false; yield break; }
                }
            }
            /// <summary>
            /// Drifts for 25 ticks, requests a landing, and waits up to 900 ticks for Grounded. It
            /// then rests 650 ticks, requests takeoff, and waits up to 180 ticks for Airborne.
            /// </summary>
            private IEnumerator RestEast()
            {
                app.Controller.Physiology.Mode = FlightMode.DriftObserve;
                yield return Steps(25);
                app.Controller.RequestLanding(5);
                int wait = 0;
                // The wait loop calls Tick directly and yields whenever wait is a multiple of 50,
                // including its first pass. frame still advances, so the next Steps call may yield
                // soon.
                while (wait < 900 && app.Controller.State != BodyLocomotionState.Grounded && active.ticks < Horizon) { Tick(Vector3.zero); if (wait % 50 == 0) yield return null; wait++; }
                Check(active.name + "_natural_east_contact", app.Controller.State == BodyLocomotionState.Grounded, "state=" + app.Controller.State + " reserve=" + app.Controller.Physiology.Reserve);
                if (app.Controller.State != BodyLocomotionState.Grounded) { reached = false; yield break; }
                yield return Steps(650);
                app.Controller.RequestTakeoff();
                wait = 0;
                while (wait < 180 && app.Controller.State != BodyLocomotionState.Airborne && active.ticks < Horizon) { Tick(Vector3.zero); if (wait % 50 == 0) yield return null; wait++; }
                // reached reflects only whether takeoff succeeded. The landing result was already
                // checked above.
                reached = app.Controller.State == BodyLocomotionState.Airborne;
                app.Controller.Physiology.Mode = FlightMode.Cruise;
            }
            private void Interact(string action)
            {
                int before = app.Living.State.events.Count;
                // The hero's current body position is passed in, so a rejected interaction shows
                // up as a FAIL check rather than stopping the scenario.
                bool accepted = app.Living.PlayerInteract(app.Controller.Body.position, action);
                active.interventions.Add(action + " accepted=" + accepted + " time=" + app.Living.State.time + " position=" + app.Controller.Body.position);
                Check(active.name + "_physical_" + action, accepted, "hero=" + app.Controller.Body.position + " newEvents=" + (app.Living.State.events.Count - before));
            }
            private void Fixture(string name)
            {
                // Each fixture resets the body and rebuilds the living fixture, so every scenario
                // starts from the same state.
                app.Controller.Reset("LIVING VERIFIER initial fixture " + name + " ONLY");
                app.BeginLivingFixture();
                app.Verifying = true;
                app.Controller.Physiology.Mode = FlightMode.Cruise;
                Physics.SyncTransforms();
                // resets stores the reset count after the fixture reset. Only resets that happen
                // later in the scenario count against continuity.
                active = new Scenario { name = name, resets = app.Controller.Resets };
                string now = app.Living.SaveJson();
                // The first fixture sets the baseline, and every later fixture must match it
                // character for character.
                if (initialJson == null) initialJson = now;
                else Check(name + "_identical_initial_state", now == initialJson, "Exact serialized social/world fixture and RNG comparison");
            }
            /// <summary>
            /// Makes one pass over the ledger, and ids holds only the events seen so far. A cause
            /// must therefore name an earlier event, and self-causes are rejected. For example, e1
            /// at t=0 followed by e2 at t=1 with causes [e1] passes, while e2 citing e3 fails.
            /// Times must be finite and non-decreasing, and null cause lists are treated as empty.
            /// </summary>
            private bool CausesValid(out string problem)
            {
                var ids = new HashSet<string>();
                float previous = -1;
                foreach (var e in app.Living.State.events)
                {
                    if (string.IsNullOrEmpty(e.id) || !ids.Add(e.id)) { problem = "duplicate/empty " + e.id; return false; }
                    if (e.time < previous || !Finite(e.time)) { problem = "time order " + e.id; return false; }
                    previous = e.time;
                    foreach (string c in e.causes ?? new List<string>()) if (c == e.id || !ids.Contains(c)) { problem = e.id + " bad cause " + c; return false; }
                }
                problem = "all links refer to earlier unique ledger events"; return true;
            }
            private void EndScenario()
            {
                var s = app.Living.State;
                active.time = s.time; active.events = s.events.Count; active.needs = s.needs.Count;
                active.refugeWater = s.refugeWater; active.playerWater = s.playerWater; active.consumed = s.consumed;
                active.reservoir = app.World.Reservoir; active.pump = app.World.PumpActive;
                // Converts the starting reset count into the number of resets during this
                // scenario.
                active.resets = app.Controller.Resets - active.resets;
                var by = s.events.ToDictionary(e => e.id, e => e);
                // Keeps at most 8 explanations, taken from the earliest caused resource,
                // relationship or world events. A cause id with no matching event is written as
                // MISSING.
                foreach (var e in s.events.Where(e => e.causes != null && e.causes.Count > 0 && (e.action == "ResourceTransfer" || e.action == "RelationshipChange" || e.action == "WorldStateChange")).Take(8))
                    active.traces.Add(e.id + " " + e.actor + " " + e.action + " " + e.detail + " BECAUSE " + string.Join(" | ", e.causes.Select(id => by.ContainsKey(id) ? id + " " + by[id].action + " " + by[id].detail : "MISSING " + id)));
                Check(active.name + "_causal_ledger", CausesValid(out string problem), problem);
                Check(active.name + "_finite_conservation", active.resourceError < 1e-4f, "max tick account error=" + active.resourceError + " total=" + Account() + " initial=" + s.initialWater);
                Check(active.name + "_continuous_body", active.heroDiscontinuities == 0 && active.resets == 0 && active.ownershipConflicts == 0, "root resets=" + active.resets + " large steps=" + active.heroDiscontinuities + " maxStep=" + active.maximumHeroStep + " distance=" + active.heroDistance + " ownership=" + active.ownershipConflicts);
                Check(active.name + "_local_channels", active.remoteObservations == 0 && active.remoteDeliveries == 0, "remote observations=" + active.remoteObservations + " remote/early deliveries=" + active.remoteDeliveries + " delivered=" + active.messageDeliveries);
                Check(active.name + "_bounded_agent_motion", active.agentDiscontinuities == 0, "maxStep=" + active.maximumAgentStep + " large steps=" + active.agentDiscontinuities);
                Check(active.name + "_five_explanations", active.traces.Count >= 5, "saved " + active.traces.Count + " direct causal explanations; semantic review in INDEPENDENT-REVIEW.md");
                // Writes the full living state of each scenario to its own file, named after the
                // scenario.
                File.WriteAllText(Path.Combine(app.Output, "living-scenario-" + active.name + ".json"), app.Living.SaveJson());
                report.scenarios.Add(active);
            }
            private IEnumerator RunScenario(string name)
            {
                Fixture(name);
                // Scenario A runs with no player action, so it serves as the no-help baseline that
                // B and C are compared against in Suite.
                if (name != "A")
                {
                    yield return Travel(app.Zone.LowerRoute.Skip(1).ToArray());
                    Check(name + "_east_travel", reached, "physically traveled endpoint=" + app.Controller.Body.position);
                    if (reached) yield return RestEast();
                    if (reached)
                    {
                        // The pump leg runs only after a successful eastern rest. B then carries
                        // water to the refuge, and C toggles the pump.
                        yield return Travel(LivingNavigation.Pump);
                        Check(name + "_pump_arrival", reached, "endpoint=" + app.Controller.Body.position);
                        if (reached)
                        {
                            if (name == "B")
                            {
                                Interact("inspect"); Interact("pickup");
                                yield return Travel(LivingNavigation.Refuge);
                                Check(name + "_refuge_arrival", reached, "endpoint=" + app.Controller.Body.position);
                                if (reached) { Interact("deliver"); Interact("report"); }
                            }
                            else Interact("toggle-pump");
                        }
                    }
                    // Scenario A never sets arrived, so it stays false there. help_diverges and
                    // alternate_diverges read it for B and C only.
                    active.arrived = reached;
                }
                // Pads each scenario to exactly Horizon ticks, which the common_horizon check
                // depends on.
                yield return Steps(Horizon - active.ticks);
                EndScenario();
                // Waits for the end of a frame before capturing, so the screenshot shows the
                // rendered final state.
                yield return null; yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(app.Output, "living-scenario-" + name + ".png"));
                yield return null;
            }
            /// <summary>
            /// Saves the state after 1100 ticks, then runs 400 world and living ticks to get a
            /// control state. It reloads the save, runs the same 400 ticks, and requires an exact
            /// match with the control. This scenario never calls EndScenario, so it adds no
            /// scenario entry. The raw ticks bypass Tick and leave no metrics.
            /// </summary>
            private IEnumerator Persistence()
            {
                Fixture("SAVE_ISOLATED");
                yield return Steps(1100);
                string saved = app.Living.SaveJson();
                File.WriteAllText(Path.Combine(app.Output, "living-save-midrun.json"), saved);
                // Both 400-tick loops tick World before Living with the same Dt. Keeping that
                // order is what makes the continuation comparable with the control.
                for (int i = 0; i < 400; i++) { app.World.Tick(Dt); app.Living.Tick(Dt); if (i % 100 == 0) yield return null; }
                string control = app.Living.SaveJson();
                bool restored = app.Living.LoadJson(saved);
                string reload = app.Living.SaveJson();
                Check("save_roundtrip_entire_state", restored && reload == saved, "Exact JSON identity includes serialized world, agents, beliefs, relationships, memory, need state, RNG, timers, paths, ledger");
                for (int i = 0; i < 400; i++) { app.World.Tick(Dt); app.Living.Tick(Dt); if (i % 100 == 0) yield return null; }
                Check("save_continuation_matches_uninterrupted", control == app.Living.SaveJson(), "400 identical dt ticks after restore versus uninterrupted control; full serialized equality");
                string original = app.Living.SaveJson();
                var badVersion = JsonUtility.FromJson<LivingState>(original); badVersion.version = 999;
                // This corruption needs at least two events in the ledger, because it edits
                // events[1].
                var badTime = JsonUtility.FromJson<LivingState>(original); badTime.events[1].causes.Add("nonexistent-event");
                var badValue = JsonUtility.FromJson<LivingState>(original); badValue.agents[0].injury = -5;
                // There are five inputs in all: truncated JSON, an empty object, and three altered
                // copies of a valid state. Each must be rejected and leave the saved state exactly
                // as it was.
                foreach (string bad in new[] { "{", "{}", JsonUtility.ToJson(badVersion), JsonUtility.ToJson(badTime), JsonUtility.ToJson(badValue) })
                {
                    bool ok = app.Living.LoadJson(bad);
                    // The current test count is added to each name, so the five check names
                    // differ.
                    Check("malformed_rejected_atomically_" + report.tests.Count, !ok && app.Living.SaveJson() == original, "rejected=" + !ok + " stable=" + (app.Living.SaveJson() == original));
                }
            }
            private IEnumerator IsolatedRedTeam()
            {
                Fixture("NEGATIVE_ISOLATED");
                string before = app.Living.SaveJson();
                // Because || short-circuits, pickup is tried only if the distant toggle was
                // refused. Neither call may change the serialized state.
                bool accepted = app.Living.PlayerInteract(new Vector3(100, 100, 100), "toggle-pump") || app.Living.PlayerInteract(new Vector3(100, 100, 100), "pickup");
                Check("remote_intervention_rejected", !accepted && before == app.Living.SaveJson(), "No mutation from physically distant input");
                // A thin cube on the occluder layer is placed at the hub to block the lower lane
                // for the route checks below.
                var blocker = GameObject.CreatePrimitive(PrimitiveType.Cube); blocker.name = "VERIFIER isolated lower-lane blocker"; blocker.layer = DistrictZone.OccluderLayer;
                blocker.transform.position = LivingNavigation.Hub; blocker.transform.localScale = new Vector3(.18f, .6f, .8f);
                Physics.SyncTransforms();
                var start = LivingNavigation.Refuge; var end = LivingNavigation.Pump;
                var route = LivingNavigation.Plan(start, end, false, app.World);
                bool nonIntersecting = true;
                var previous = start;
                // Every planned segment from the refuge onward must be clear of the blocker. An
                // empty plan also passes.
                foreach (var point in route) { nonIntersecting &= LivingNavigation.SegmentClear(previous, point); previous = point; }
                var position = start;
                var direct = new List<Vector3> { end };
                int index = 0;
                // Moves straight toward the pump for 500 ticks. Passing requires x to stay below
                // -0.1 and the waypoint index to stay at 0, meaning the mover never got past the
                // blocker.
                for (int i = 0; i < 500; i++) LivingNavigation.Advance(ref position, direct, ref index, .48f, Dt, app.World, false);
                Check("blocked_route_no_teleport", (route.Count == 0 || nonIntersecting) && position.x < -.1f && index == 0, "planned=" + route.Count + " direct endpoint=" + position + " index=" + index);
                // Object.Destroy takes effect only after the current frame, so the collider is
                // disabled first to remove the blocker from physics queries at once.
                blocker.GetComponent<Collider>().enabled = false; UnityEngine.Object.Destroy(blocker);
                Physics.SyncTransforms();
                // The world state is captured here and restored at the end, so the pump and
                // weather overrides do not leak into later runs.
                var worldState = app.World.CaptureState();
                app.World.PumpActive = true; app.World.WeatherStrong = true;
                var safe = new Vector3(0, 2.05f, .2f);
                var east = new List<Vector3> { safe + Vector3.right * .2f };
                index = 0; position = safe;
                float wind = app.World.SampleWind(safe).magnitude;
                LivingNavigation.Advance(ref position, east, ref index, .48f, Dt, app.World, true);
                // With the pump on and strong weather, the local wind must exceed 0.34. A single
                // Advance with its last flag set must then move the position less than 1e-6.
                Check("unsafe_wind_navigation_reflex", wind > .34f && Vector3.Distance(position, safe) < 1e-6f, "local wind=" + wind + " movement=" + Vector3.Distance(position, safe));
                app.World.RestoreState(worldState);
                yield return null;
            }
            private IEnumerator Suite()
            {
                string p = Path.Combine(app.Output, "body-verifier.json");
                if (File.Exists(p))
                {
                    var old = JsonUtility.FromJson<BodyIndependentVerifier.Report>(File.ReadAllText(p));
                    // Needs a prior body report with at least 59 PASS entries and no FAIL entries.
                    // A missing file fails this check.
                    Check("v12_regression_first", old.tests.Count(x => x.status == "PASS") >= 59 && !old.tests.Any(x => x.status == "FAIL"), "PASS=" + old.tests.Count(x => x.status == "PASS") + " raw body-verifier.json preserved; EXTERNAL/PARTIAL closure remains external");
                }
                else Check("v12_regression_first", false, "missing raw body-verifier.json");
                yield return RunScenario("A");
                // These checks run before scenario B starts, so they see the state scenario A
                // ended with.
                var baseline = app.Living.State;
                Check("six_persistent_named_agents", baseline.agents.Count == 6 && baseline.agents.Select(a => a.id).Distinct().Count() == 6 && new[] { "Mara", "Nemi", "Vey", "Miro", "Silex", "Asha" }.All(n => baseline.agents.Any(a => a.name == n)), "stable ids plus requested six names");
                Check("three_world_needs", baseline.needs.Select(n => n.kind).Distinct().Count() >= 3 && baseline.events.Count(e => e.action == "TaskNeedCreated" && e.causes.Count > 0) >= 3, "kinds=" + string.Join(",", baseline.needs.Select(n => n.kind).Distinct()));
                Check("autonomy_zero_player", baseline.events.Any(e => e.action == "ResourceTransfer" && e.actor != "player") && !baseline.events.Any(e => e.action == "PlayerIntervention"), "non-player finite transfer in no-help fixture");
                Check("causal_relationship_edges", baseline.events.Where(e => e.action == "RelationshipChange" && e.causes.Count > 0).Select(e => e.actor + ":" + e.detail.Split(' ')[0]).Distinct().Count() >= 3, "relationship event count=" + baseline.events.Count(e => e.action == "RelationshipChange"));
                // This builds a chain of ledger events. It starts from received messages with
                // value over 0.5 and source "miro", then finds the receipt events for them and the
                // inspect decisions caused by those receipts. Next come the local inspections
                // caused by those decisions. A relationship change whose causes include one of
                // those inspections finishes the chain.
                var rumorMessages = baseline.messages.Where(m => m.status == "received" && m.value > .5f && m.source == "miro").ToList();
                var rumorReceipts = baseline.events.Where(e => e.action == "MessageReceived" && rumorMessages.Any(m => e.detail.StartsWith(m.id + " "))).Select(e => e.id).ToHashSet();
                var rumorDecisions = baseline.events.Where(e => e.action == "Decision" && e.detail.StartsWith("inspect ") && e.causes.Any(id => rumorReceipts.Contains(id))).Select(e => e.id).ToHashSet();
                var rumorInspections = baseline.events.Where(e => e.action == "Observation" && e.detail.StartsWith("Local inspection") && e.causes.Any(id => rumorDecisions.Contains(id))).Select(e => e.id).ToHashSet();
                bool scored = baseline.events.Any(e => e.action == "RelationshipChange" && e.detail.Contains("Inspection fails to support") && e.causes.Any(id => rumorInspections.Contains(id)));
                Check("partial_belief_changes_action", rumorInspections.Count > 0 && scored, "Received Miro attribution -> scored inspect decision -> completed local inspection -> evidence-based relationship cost; decisions=" + string.Join(",", rumorDecisions) + " inspections=" + string.Join(",", rumorInspections));
                var received = baseline.events.Where(e => e.action == "MessageReceived").ToList();
                // Received messages are grouped by sender, source event and value. A group passes
                // when it reached at least two receivers and the text after the last '=' in their
                // receipt events takes at least two different values.
                bool divergence = baseline.messages.Where(m => m.status == "received").GroupBy(m => m.sender + ":" + m.sourceEvent + ":" + m.value).Any(g => g.Select(m => m.receiver).Distinct().Count() >= 2 && received.Where(e => g.Any(m => e.detail.StartsWith(m.id + " "))).Select(e => e.detail.Substring(e.detail.LastIndexOf('=') + 1)).Distinct().Count() >= 2);
                Check("same_report_different_interpretations", divergence, "Same sender/source/value delivered to at least two receivers with different logged interpreted confidences");
                yield return RunScenario("B");
                yield return RunScenario("C");
                // Index order is A, B, C because EndScenario appends scenarios in the order they
                // run.
                var a = report.scenarios[0]; var b = report.scenarios[1]; var c = report.scenarios[2];
                Check("common_horizon", a.ticks == Horizon && b.ticks == Horizon && c.ticks == Horizon, "A/B/C ticks=" + a.ticks + "/" + b.ticks + "/" + c.ticks);
                // Passes when B arrived and its refuge, consumed or player water differs from A's
                // by more than 1e-5.
                Check("help_diverges", b.arrived && (Mathf.Abs(a.refugeWater - b.refugeWater) > 1e-5f || Mathf.Abs(a.consumed - b.consumed) > 1e-5f || Mathf.Abs(a.playerWater - b.playerWater) > 1e-5f), "A/B refuge=" + a.refugeWater + "/" + b.refugeWater + " consumed=" + a.consumed + "/" + b.consumed + " player=" + a.playerWater + "/" + b.playerWater);
                Check("alternate_diverges", c.arrived && (c.pump != a.pump || Mathf.Abs(a.reservoir - c.reservoir) > 1e-5f), "A/C pump=" + a.pump + "/" + c.pump + " reservoir=" + a.reservoir + "/" + c.reservoir);
                // The Percept field names are sorted and joined. Any added, removed or renamed
                // public field fails the exact comparison.
                string vocabulary = string.Join(",", typeof(BodySensory.Percept).GetFields().Select(f => f.Name).OrderBy(n => n));
                Check("resonance_no_identity_exact_location", vocabulary == "Channel,Confidence,Direction,Strength", vocabulary);
                yield return Persistence();
                yield return IsolatedRedTeam();
                External("local_knowledge_channels_semantics", "Independent source review complements runtime evidence; see INDEPENDENT-REVIEW.md");
                External("protected_legacy_hashes", "Coordinator must compare immutable originals against pre-run SHA256 manifest");
                External("native_manual_visual_review", "Native runtime automatically executed; manual readability/screenshots require external review");
                External("actual_agent_orchestration", "Coordinator reports actual spawned workers and combined responsibilities");
            }
            public void Finish(Exception error)
            {
                if (error != null) Check("runtime_exception", false, error.ToString());
                // The verdict is FAIL if any check failed and PARTIAL otherwise. EXTERNAL entries
                // never raise it to PASS.
                report.verdict = report.tests.Any(t => t.status == "FAIL") ? "FAIL" : "PARTIAL";
                File.WriteAllText(Path.Combine(app.Output, "living-verifier.json"), JsonUtility.ToJson(report, true));
                File.WriteAllText(Path.Combine(app.Output, "living-verifier.txt"), "VERDICT " + report.verdict + "\n" + string.Join("\n", report.tests.Select(t => t.status + " " + t.name + " " + t.detail)) + "\n" + string.Join("\n", report.scenarios.SelectMany(s => s.traces)));
                Debug.Log("LIVING_VERIFY_COMPLETE " + report.verdict);
                // The reset and landing request happen after the reports are written, so they
                // never appear in any scenario's metrics.
                app.Controller.Reset("EXPLICIT POST-SUITE DEMO RESET, outside all proof journeys");
                app.BeginLivingFixture();
                app.Controller.RequestLanding(0);
                app.Verifying = false;
            }
            public IEnumerator Execute() { return Suite(); }
        }
    }
}
