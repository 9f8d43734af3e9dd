using System;
using System.Collections.Generic;
using System.Linq;
using CalmeTra.Actions;
using CalmeTra.Episodes;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    public class CalmeTraTests
    {
        /// <summary>
        /// Each test reaches the walk through the scene's entry component, not through a field it
        /// keeps.
        /// </summary>
        static NovaWalk Walk => UnityEngine.Object.FindAnyObjectByType<NativeCalmeTraEntry>().Walk;
        static void Place(float x, float z) => Walk.avatar.transform.position = new Vector3(x, 0, z);

        // The scene asset with its first villa holding a kitchen door, as the villa prefab would.
        sealed class DoorVillaScene : MonoBehaviour
        {
            void Awake()
            {
                // The root stays inactive until Fill has run and the door is added, so the entry
                // wakes with both in place. The test then expects the door to be moved under the
                // kitchen hinge.
                var root = new GameObject("CalmeTra"); root.SetActive(false);
                var entry = root.AddComponent<NativeCalmeTraEntry>();
                Play.SceneNativeCalmeTra.Fill(entry);
                var door = GameObject.CreatePrimitive(PrimitiveType.Cube); door.name = "Kitchen door";
                door.transform.SetParent(entry.villas[0].transform, false);
                door.transform.localPosition = new Vector3(1, 1, .2f); door.transform.localScale = new Vector3(.9f, 2, .05f);
                root.SetActive(true);
            }
        }

        [Fact]
        public void CampusPlacesTheVillasWithTheirLightsAndNamesWhereThePlayerIs()
        {
            using var boot = new Boot("NativeCalmeTra");
            var walk = Walk;
            Assert.Equal(4, walk.villaBuildings.Length);
            Assert.All(new[] { "V01", "V02", "V03", "V04" }, id => Assert.Equal(walk.house.transform, GameObject.Find("Runtime Villa " + id).transform.parent));
            // V02's position. The test places the player here to check the floor label and lights.
            Assert.Equal(new Vector3(-18, 0, 70), GameObject.Find("Runtime Villa V02").transform.position);
            // Two lights per villa over four villas.
            Assert.Equal(8, walk.villaBuildings.Sum(v => v.GetComponentsInChildren<Light>().Length));
            Assert.Contains("Coastal gardens", Boot.Screen);
            Place(-18, 70);
            Host.Seconds(.5f);
            Assert.Contains("V02 · Olive · Living floor", Boot.Screen);
            Assert.True(GameObject.Find("Actual villa light V02 Living").GetComponent<Light>().enabled);
            // Only the villa the player stands in has its living-floor light on.
            Assert.False(GameObject.Find("Actual villa light V03 Living").GetComponent<Light>().enabled);
        }

        [Fact]
        public void KeysWalkAndTurnThePlayerAndFameButtonLeaves()
        {
            // NativeFame is given a probe root so the switch can be seen without that scene's own
            // code.
            using var boot = new Boot("NativeCalmeTra", 60, ("NativeFame", typeof(SceneProbe)));
            var player = Walk.avatar.transform;
            Host.Key(KeyCode.W, 60);
            Assert.InRange(player.position.z, 1.6f, 2f);
            Assert.Equal(0, player.position.y, 2);
            // Holding D for 54 frames is expected to turn the player about a quarter turn, so W
            // then moves it along +x.
            Host.Key(KeyCode.D, 54);
            Host.Key(KeyCode.W, 60);
            Assert.InRange(player.position.x, 1.6f, 2f);
            Assert.True(Host.Click("← Fame"));
            Host.Frames(2);
            Assert.Equal("NativeFame", Host.ActiveScene);
        }

        [Fact]
        public void PrivacyDoorTogglesWithEButStaysOpenWhileThePlayerIsInTheDoorway()
        {
            using var boot = new Boot("DoorVilla", 60, ("DoorVilla", typeof(DoorVillaScene)));
            var hinge = GameObject.Find("V01-L0-Kitchen interactive privacy hinge").transform;
            Assert.Equal(hinge, GameObject.Find("Kitchen door").transform.parent);
            // The hinge at 0° is the open pose. In the doorway, E is refused with the message and
            // the door stays open.
            Place(-35.5f, 64.67f);
            Host.Key(KeyCode.E);
            Assert.Contains("Step away from the doorway to close it", Boot.Screen);
            Host.Seconds(1);
            Assert.Equal(0, Quaternion.Angle(hinge.localRotation, Quaternion.identity), 1);
            // Out of the doorway, E swings the door shut to 90° and clears the message. E again
            // reopens it.
            Place(-35.5f, 63.2f);
            Host.Key(KeyCode.E);
            Host.Seconds(1);
            Assert.Equal(90, Quaternion.Angle(hinge.localRotation, Quaternion.identity), 1);
            Assert.DoesNotContain("Step away from the doorway to close it", Boot.Screen);
            Host.Key(KeyCode.E);
            Host.Seconds(1);
            Assert.Equal(0, Quaternion.Angle(hinge.localRotation, Quaternion.identity), 1);
        }

        // The flag reaches the code only through the start's own command line, so the start runs as a process.
        [Fact]
        public void IntegrationQaRunsTheAuditsToTheirEndAndHoldsThePilotBack()
        {
            // The process runs play.dll from the test output folder and gets its commands on
            // standard input.
            var start = new System.Diagnostics.ProcessStartInfo("dotnet", "play.dll NativeCalmeTra --integration-qa") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true };
            using var play = System.Diagnostics.Process.Start(start);
            // Closing input ends the command stream, so the process exits after quit.
            play.StandardInput.Write("seconds 170\nquit\n"); play.StandardInput.Close();
            // Output is read to its end before waiting, so a full pipe can't hold the process up.
            var log = play.StandardOutput.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            play.WaitForExit();
            var cases = log.Where(l => l.StartsWith("NOVA_SHORE ")).ToList();
            Assert.Equal(14, cases.Count);
            Assert.StartsWith("NOVA_SHORE water-edge-drop True (0.00, 0.00, 112.", cases[12]);
            Assert.All(cases, c => Assert.EndsWith("contacts=Plane", c));
            Assert.Contains("NOVA_QA audits done", log);
            // No EPISODE line means the pilot did not run while the audits did.
            Assert.DoesNotContain(log, l => l.StartsWith("EPISODE "));
        }
        // Producer episodes.
        sealed class ScriptedExecutor : IActionExecutor
        {
            public readonly List<(ActionRequest request, Action<ActionResult> done)> Started = new List<(ActionRequest, Action<ActionResult>)>();
            public bool CanExecute(string actorId, string actionId, string stationId, out string reason) { reason = ""; return true; }
            public void Begin(ActionRequest request, Action<ActionResult> completed) => Started.Add((request, completed));
            public bool CanCancel(string token) => true;
            public void Cancel(string token, string reason) { }
        }

        /// <summary>
        /// Settle waits on arrive and needs the fact "{lead} arrived", in which {lead} stands for
        /// the actor cast as lead. deskCapacity sets how many users the only station allows.
        /// </summary>
        static EpisodeCatalog Catalog(int deskCapacity = 1) => new EpisodeCatalog
        {
            worldRevision = "w1",
            actors = new[] { new ActorSpec { id = "a1" }, new ActorSpec { id = "a2" }, new ActorSpec { id = "a3" } },
            stations = new[] { new StationSpec { id = "desk", capacity = deskCapacity, verified = true, receipt = "checked", capabilities = new[] { "work" } } },
            templates = new[] { new EpisodeTemplate { id = "shift", maxDuration = 60, roles = new[] { new RoleSlot { id = "lead" } }, locations = new[] { new LocationSlot { id = "spot", capability = "work" } }, beats = new[] {
                new Beat { id = "arrive", role = "lead", location = "spot", action = "walk", timeout = 10, effects = new[] { "{lead} arrived" } },
                new Beat { id = "settle", role = "lead", location = "spot", action = "sit", timeout = 10, after = new[] { "arrive" }, requires = new[] { "{lead} arrived" }, effects = new[] { "{lead} seated" } } } } }
        };

        [Fact]
        public void ValidateRefusesUnknownRolesCyclesAndUnreceiptedStations()
        {
            Director.Validate(Catalog());
            var unknownRole = Catalog(); unknownRole.templates[0].beats[1].role = "ghost";
            Assert.StartsWith("Invalid beat", Assert.Throws<ArgumentException>(() => Director.Validate(unknownRole)).Message);
            var cycle = Catalog(); cycle.templates[0].beats[0].after = new[] { "settle" };
            Assert.StartsWith("Cyclic beat graph", Assert.Throws<ArgumentException>(() => Director.Validate(cycle)).Message);
            // An empty receipt is refused with the capacity message.
            var unreceipted = Catalog(); unreceipted.stations[0].receipt = "";
            Assert.StartsWith("Station needs capacity", Assert.Throws<ArgumentException>(() => Director.Validate(unreceipted)).Message);
        }

        [Fact]
        public void DirectorRunsTheBeatsInOrderAndAbortsOnAnExecutorFailure()
        {
            var executor = new ScriptedExecutor(); var director = new Director(Catalog(), executor, 3); var events = new List<string>();
            director.Event += e => events.Add(e.kind + " " + e.action);
            director.Tick(0); director.Tick(.1f);
            // A Pending result leaves the beat running, so no second action starts.
            executor.Started[0].done(new ActionResult(ActionStatus.Pending, "")); director.Tick(.2f);
            Assert.Single(executor.Started);
            executor.Started[0].done(new ActionResult(ActionStatus.Succeeded, "")); director.Tick(.3f);
            // The fact names the actor in place of {lead}.
            Assert.True(director.HasFact("a1 arrived"));
            executor.Started[1].done(new ActionResult(ActionStatus.Succeeded, "")); director.Tick(.4f);
            Assert.Equal(new[] { "episode-start ", "action-start walk", "action-success walk", "action-start sit", "action-success sit", "episode-success " }, events);
            Assert.True(director.HasFact("a1 seated"));
            Assert.Equal(1, director.Actors["a1"].successes);

            executor = new ScriptedExecutor(); director = new Director(Catalog(), executor, 3); EventRecord last = null;
            director.Event += e => last = e;
            director.Tick(0); director.Tick(.1f);
            // A failure aborts the episode, puts the executor's message after "executor-failed:"
            // and releases every reservation.
            executor.Started[0].done(new ActionResult(ActionStatus.Failed, "slipped")); director.Tick(.2f);
            Assert.Equal("episode-abort", last.kind);
            Assert.Equal("executor-failed:slipped", last.reason);
            Assert.Equal(0, director.ReservationCount);
        }

        [Fact]
        public void ReservationsNeverExceedAStationsCapacity()
        {
            // With capacity 2, two episodes take desk slots 0 and 1, so a command is refused until
            // one fails and gives back its slot.
            var executor = new ScriptedExecutor(); var director = new Director(Catalog(2), executor, 5);
            director.Tick(0); director.Tick(.1f);
            Assert.Equal(2, director.ActiveEpisodes);
            Assert.Equal(new[] { 0, 1 }, executor.Started.Select(s => s.request.slotIndex).OrderBy(i => i));
            Assert.False(director.TryReserveCommand("command", new[] { "a3" }, "desk", 10));
            executor.Started[0].done(new ActionResult(ActionStatus.Failed, "")); director.Tick(.2f);
            Assert.True(director.TryReserveCommand("command", new[] { "a3" }, "desk", 10));
            // The command takes the very slot the failed episode released.
            Assert.Equal(new[] { executor.Started[0].request.slotIndex }, director.CommandSlots("command", "desk"));
            director.Tick(.8f);
            Assert.Equal(1, director.ActiveEpisodes);
        }

        [Fact]
        public void ACommandHoldingOneActorLeavesTheOthersToEpisodes()
        {
            var executor = new ScriptedExecutor(); var director = new Director(Catalog(2), executor, 5);
            // With a1 held by the command, the one free desk slot goes to an episode cast with a2.
            Assert.True(director.TryReserveCommand("command", new[] { "a1" }, "desk", 10));
            director.Tick(0); director.Tick(.1f);
            Assert.Equal(1, director.ActiveEpisodes);
            Assert.Equal("a2", executor.Started[0].request.actorId);
        }

        // A bench on the ground, and an actor bound to its executor 6 m from it.
        sealed class YardScene : MonoBehaviour
        {
            void Awake()
            {
                // The plane is 10 units square, so scale 3 makes it 30 m across: the ground ends
                // at z = ±15.
                var ground = GameObject.CreatePrimitive(PrimitiveType.Plane); ground.layer = 8; ground.transform.localScale = new Vector3(3, 1, 3);
                var bench = new GameObject("bench").AddComponent<NovaActionTarget>(); bench.targetId = "bench";
                // Turned 180°, the bench's local +z points at the actor, so the approach at local
                // z 0.8 lies at world z 5.2.
                bench.transform.position = new Vector3(0, 0, 6); bench.transform.rotation = Quaternion.Euler(0, 180, 0);
                var seat = GameObject.CreatePrimitive(PrimitiveType.Cube); seat.layer = 8; seat.transform.SetParent(bench.transform, false);
                seat.transform.localPosition = new Vector3(0, .225f, 0); seat.transform.localScale = new Vector3(1.2f, .45f, .5f);
                bench.support = seat.GetComponent<Collider>();
                (bench.seatPelvis = new GameObject("pelvis").transform).SetParent(bench.transform, false); bench.seatPelvis.localPosition = new Vector3(0, .45f, 0);
                (bench.approach = new GameObject("approach").transform).SetParent(bench.transform, false); bench.approach.localPosition = new Vector3(0, 0, .8f);
                var actor = new GameObject("actor"); new GameObject("model").transform.SetParent(actor.transform, false);
                actor.AddComponent<NovaActorExecutor>().Bind("tester", actor.AddComponent<CharacterController>(), actor.transform.GetChild(0), false);
            }
        }

        [Fact]
        public void ExecutorWalksAnActorToTheApproachAndSitsItDown()
        {
            using var boot = new Boot("Yard", 2, ("Yard", typeof(YardScene)));
            var actor = UnityEngine.Object.FindAnyObjectByType<NovaActorExecutor>(); var bench = UnityEngine.Object.FindAnyObjectByType<NovaActionTarget>();
            NovaActionResult result = null; actor.Completed += r => result = r;
            var handle = actor.Begin(new NovaActionRequest { actorId = "tester", actionId = "sit", targetId = "bench", duration = 2 });
            // Six seconds cover the walk and the sit, but the two-second action is not finished
            // yet.
            Host.Seconds(6);
            Assert.Equal(NovaBodyState.Sitting, actor.State);
            Assert.True(Vector3.Distance(actor.transform.position, new Vector3(0, 0, 6)) < .05f);
            Assert.Equal("tester", bench.Occupant);
            Assert.Null(result);
            Host.Seconds(4);
            // After the sit the actor stands back at the approach and the bench is freed.
            Assert.Equal(NovaActionStatus.Success, result.status);
            Assert.Equal(handle.requestId, result.requestId);
            Assert.True(Vector3.Distance(actor.transform.position, bench.approach.position) < .05f);
            Assert.Null(bench.Occupant);
        }

        [Fact]
        public void AnActorRunningOffTheGroundIsPutBackAndItsActionEnds()
        {
            using var boot = new Boot("Yard", 2, ("Yard", typeof(YardScene)));
            var actor = UnityEngine.Object.FindAnyObjectByType<NovaActorExecutor>();
            NovaActionResult result = null; actor.Completed += r => result = r;
            // The destination lies 10 m past the ground's edge at z = -15, which the z > -15.1
            // check relies on.
            actor.Begin(new NovaActionRequest { actorId = "tester", actionId = "run", destination = new Vector3(0, 0, -25) });
            Host.Seconds(8);
            Assert.Equal(1, actor.RecoveryCount);
            Assert.Equal(NovaActionStatus.Cancelled, result.status);
            Assert.Equal(NovaBodyState.Walking, actor.State);
            Assert.True(actor.transform.position.z > -15.1f && actor.transform.position.y > -.1f);
        }

        [Fact]
        public void PilotInTheCampusRunsEpisodesToSuccess()
        {
            using var boot = new Boot("NativeCalmeTra");
            Host.Seconds(12);
            // Within twelve seconds the pilot must finish at least one sit on lounge-bench-1 and
            // one whole episode.
            Assert.Contains(boot.Log, l => l.StartsWith("EPISODE ") && l.Contains(" action-success ") && l.EndsWith(" sit lounge-bench-1"));
            Assert.Contains(boot.Log, l => l.StartsWith("EPISODE ") && l.Contains(" episode-success episode-"));
        }
    }
}
