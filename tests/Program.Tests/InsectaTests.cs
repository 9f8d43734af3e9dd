/*
 * Covers two layers of the Insecta code. DryWindSimulation is a turn-based model stepped directly
 * without a scene. The PartnerDemo scene's BodyIntegrationApp brings the body controller, the
 * living district, its save format, the cross-story runtime and the verifier coroutines. The
 * simulation tests check that total water is kept across turns, that event parents point at known
 * events or T0, and that a refused or accepted move uses up the turn. The scene tests tick World
 * and Living by hand in 0.02 steps, compare save strings for exact round trips, and read the JSON
 * reports the verifiers write into a temp Output folder.
 */
using System;
using System.IO;
using System.Linq;
using Garrito.Insecta;
using Garrito.Insecta.Integration;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    public class InsectaTests
    {
        /// <summary>
        /// Returns a fresh simulation stepped the given number of turns.
        /// </summary>
        static DryWindSimulation Run(int turns)
        {
            var sim = new DryWindSimulation();
            for (int i = 0; i < turns; i++) sim.Step();
            return sim;
        }

        [Fact]
        public void TurnsKeepTheWaterAndCiteOnlyKnownCauses()
        {
            var sim = new DryWindSimulation();
            int water = sim.TotalWater;
            for (int i = 0; i < 30; i++) sim.Step();
            // After 30 turns the total water is unchanged even though consumed is positive.
            Assert.Equal(water, sim.TotalWater);
            Assert.True(sim.S.consumed > 0);
            var ids = sim.S.events.Select(e => e.id).ToHashSet();
            // Every parent is either the root id T0 or the id of an event present in the log.
            Assert.All(sim.S.events, e => Assert.All(e.parents, p => Assert.True(p == "T0" || ids.Contains(p))));
            Assert.Contains(sim.S.events, e => e.kind == "DISCONNECT");
            Assert.True(sim.Centrality().ContainsKey("Ferro"));
            Assert.False(sim.Centrality().ContainsKey("Environment"));
        }

        [Fact]
        public void WaterThatAppearsFromNowhereStopsTheTurn()
        {
            var sim = Run(2);
            // Adding water outside a turn must make the next Step throw InvalidOperationException.
            sim.S.U += 5;
            Assert.Throws<InvalidOperationException>(() => sim.Step());
        }

        [Fact]
        public void RepairChainRestoresWaterAtTheRoot()
        {
            var sim = Run(6);
            // Each action is followed by a Step, so every link in the chain takes its own turn.
            Func<bool>[] chain =
            {
                () => sim.Move("Player", "F"), () => sim.Move("Player", "Q"), () => sim.RequestRepairPlan(),
                () => sim.Move("Player", "D"), () => sim.TakeRepairKit(), () => sim.Move("Player", "X"),
                () => sim.InstallBypass(), () => sim.OpenBypass(),
            };
            // Before the chain runs, the bypass cannot be opened.
            Assert.False(sim.OpenBypass());
            foreach (var step in chain) { Assert.True(step()); sim.Step(); }
            Assert.True(sim.S.redirected && sim.S.powered);
            int supplied = sim.S.restoredSupply, water = sim.TotalWater;
            Assert.True(supplied > 0);
            // One more turn raises the restored supply while total water stays the same.
            sim.Step();
            Assert.True(sim.S.restoredSupply > supplied);
            Assert.Equal(water, sim.TotalWater);
            // The single RESTORE event has exactly one parent, which is the INSTALL event, and
            // INSTALL cites the INSTRUCTION event.
            var restore = sim.S.events.Single(e => e.kind == "RESTORE");
            var install = sim.S.events.Single(e => e.id == restore.parents.Single());
            Assert.Equal("INSTALL", install.kind);
            Assert.Contains(sim.S.events.Single(e => e.kind == "INSTRUCTION").id, install.parents);
            // Material used exceeds trials by exactly 2.
            Assert.Equal(2, sim.S.materialUsed - sim.S.trials);
        }

        [Fact]
        public void RefusedMoveRecordsItsDeniedEventAndUsesTheTurn()
        {
            var sim = Run(1);
            Assert.True(sim.Move("Player", "F"));
            // A second move in the same turn is refused.
            Assert.False(sim.Move("Player", "R"));
            sim.Step();
            int before = sim.S.events.Count;
            // The refusal adds exactly one DENIED event for Player and leaves Player at F.
            Assert.False(sim.Move("Player", "H"));
            var denied = sim.S.events.Last();
            Assert.Equal(before + 1, sim.S.events.Count);
            Assert.Equal("DENIED", denied.kind);
            Assert.Equal("Player", denied.actor);
            Assert.Equal("F", sim.Agent("Player").place);
            // Because the refusal used the turn, a further move is refused without adding another
            // event.
            Assert.False(sim.Move("Player", "Q"));
            Assert.Equal(before + 1, sim.S.events.Count);
        }

        [Fact]
        public void SilexHoldsTravellersAtHisCheckpoint()
        {
            var sim = Run(4);
            Assert.True(sim.S.restricted);
            // Player is placed at Q directly, skipping the move.
            sim.Agent("Player").place = "Q";
            // The refused move's only parent is the restriction event. After one more turn the
            // same move is allowed.
            Assert.False(sim.Move("Player", "D"));
            Assert.Equal(sim.S.restrictionEvent, sim.S.events.Last().parents.Single());
            sim.Step();
            Assert.True(sim.Move("Player", "D"));
        }
    
        static BodyIntegrationApp App => UnityEngine.Object.FindAnyObjectByType<BodyIntegrationApp>();

        /// <summary>
        /// Ticks World and then Living in fixed 0.02 steps, so runs are repeatable.
        /// </summary>
        static void Live(BodyIntegrationApp app, int ticks) { for (int i = 0; i < ticks; i++) { app.World.Tick(.02f); app.Living.Tick(.02f); } }

        [Fact]
        public void DemoKeysLandTheBodyOnAPerchAndTakeItOffAgain()
        {
            using var boot = new Boot("PartnerDemo", 5);
            var c = App.Controller;
            // L lands the body within three seconds. Each of the four landing transitions happens
            // exactly once, and the screen line names perch 0.
            Host.Key(KeyCode.L);
            Host.Seconds(3);
            Assert.Equal(BodyLocomotionState.Grounded, c.State);
            Assert.Equal(1, c.Landings);
            Assert.Contains(Boot.Screen, l => l.StartsWith("INSECTA · Grounded on perch 0"));
            foreach (var step in new[] { "Airborne->Approach", "Approach->Landing", "Landing->Contact", "Contact->Grounded" }) Assert.Equal(1, c.TransitionCounts[step]);
            // T takes off within one second, and W for 60 frames then moves the body more than 0.2
            // along z.
            Host.Key(KeyCode.T);
            Host.Seconds(1);
            Assert.Equal(BodyLocomotionState.Airborne, c.State);
            var at = c.Body.position;
            Host.Key(KeyCode.W, 60);
            Assert.True(c.Body.position.z - at.z > .2f);
        }

        [Fact]
        public void LivingDistrictKeepsEveryDropOfWaterAndOrdersItsLedger()
        {
            using var boot = new Boot("PartnerDemo", 1);
            var app = App; app.BeginLivingFixture(); var s = app.Living.State;
            // Checks the water account after each of 100 batches of 50 ticks, not only at the end.
            for (int i = 0; i < 100; i++) { Live(app, 50); Assert.Equal(s.initialWater, app.Living.Account()); }
            Assert.Contains(s.events, e => e.action == "ResourceTransfer" && e.actor != "player");
            Assert.True(s.consumed > 0);
            // A pickup far from the pump is refused. At the pump it gives the player 0.5 water
            // without changing the total.
            Assert.False(app.Living.PlayerInteract(new Vector3(100, 100, 100), "pickup"));
            Assert.True(app.Living.PlayerInteract(LivingNavigation.Pump, "pickup"));
            Assert.Equal(.5f, s.playerWater);
            Assert.Equal(s.initialWater, app.Living.Account());
            for (int i = 0; i < s.events.Count; i++)
            {
                // Ids are e plus a seven-digit counter, so ordinal comparison matches numeric
                // order. For example, e0000009 sorts before e0000010, and every cause must sort
                // before the event that cites it.
                Assert.Equal("e" + (i + 1).ToString("D7"), s.events[i].id);
                Assert.All(s.events[i].causes, c => Assert.True(string.CompareOrdinal(c, s.events[i].id) < 0));
            }
        }

        [Fact]
        public void SavedDistrictReloadsExactlyAndRefusesABrokenSave()
        {
            using var boot = new Boot("PartnerDemo", 1);
            var app = App; app.BeginLivingFixture();
            // Saves after 1000 ticks and saves the control after 300 more. Loading the first save
            // and re-saving reproduces it exactly, and the same 300 ticks must then reproduce the
            // control string.
            Live(app, 1000);
            string saved = app.Living.SaveJson();
            Live(app, 300);
            string control = app.Living.SaveJson();
            Assert.True(app.Living.LoadJson(saved));
            Assert.Equal(saved, app.Living.SaveJson());
            Live(app, 300);
            Assert.Equal(control, app.Living.SaveJson());
            // Two broken variants of the control: one with an extra unit of refuge water, and one
            // where event 1 cites the later event 2.
            var moreWater = JsonUtility.FromJson<LivingState>(control); moreWater.refugeWater += 1;
            var laterCause = JsonUtility.FromJson<LivingState>(control); laterCause.events[1].causes.Add(laterCause.events[2].id);
            foreach (var broken in new[] { "{", "{}", JsonUtility.ToJson(moreWater), JsonUtility.ToJson(laterCause) })
            {
                // Each broken save is refused, and the live state still saves as the control.
                Assert.False(app.Living.LoadJson(broken));
                Assert.Equal(control, app.Living.SaveJson());
            }
        }

        // Runs a verifier as the app runs it, to the line it logs at its end.
        static BodyIntegrationApp Verify(Boot boot, Func<BodyIntegrationApp, System.Collections.IEnumerator> verifier, string done)
        {
            // Output and Verifying are set before the coroutine starts. The loop allows up to
            // 20000 frames for the completion line.
            var app = App; app.Output = Directory.CreateTempSubdirectory("insecta-qa").FullName; app.Verifying = true;
            app.StartCoroutine(verifier(app));
            for (int i = 0; i < 20000 && !boot.Log.Any(l => l.StartsWith(done)); i++) Host.Frames(1);
            return app;
        }
        /// <summary>
        /// Reads the named JSON report from the app's Output folder.
        /// </summary>
        static T Report<T>(BodyIntegrationApp app, string file) => JsonUtility.FromJson<T>(File.ReadAllText(Path.Combine(app.Output, file)));

        [Fact]
        public void BodyVerifierRunsToItsEndWithEveryCheckPassing()
        {
            using var boot = new Boot("PartnerDemo", 1);
            var app = Verify(boot, BodyIndependentVerifier.Run, "BODY_VERIFY_COMPLETE");
            var report = JsonUtility.FromJson<BodyIndependentVerifier.Report>(File.ReadAllText(Path.Combine(app.Output, "body-verifier.json")));
            // The verdict is PARTIAL even though every listed test passed and all five integrity
            // counters are zero. Verifying is cleared by the end.
            Assert.Equal("PARTIAL", report.verdict);
            Assert.All(report.tests, t => Assert.Equal("PASS", t.status));
            Assert.Equal(0, report.discontinuities + report.impossibleTransitions + report.groundFlightPose + report.unreachableSamples + report.ownershipConflicts);
            Assert.False(app.Verifying);
        }
    
        [Fact]
        public void BiographyImportRefusesASourceWhoseHashDiffers()
        {
            using var boot = new Boot("PartnerDemo", 1);
            var shipped = Resources.Load<TextAsset>("CrossStory/third-route-A").text;
            var package = CrossStoryBiography.For("A");
            // The shipped package's hash equals the hash of the shipped source text.
            Assert.Equal(ScenarioRuntime.Hash(shipped), package.sourceSnapshotHash);
            Assert.True(CrossStoryBiography.TryLoadBoundary(CrossStoryBiography.SaveBoundary(package), "A", out _));
            // Edits the text of the escaped trust field inside the source, so the hash must
            // differ.
            var altered = CrossStoryBiography.Import("third-route-A", shipped.Replace("\\\"trust\\\":0.", "\\\"trust\\\":0.0"));
            Assert.NotEqual(package.sourceSnapshotHash, altered.sourceSnapshotHash);
            // A boundary built from the altered package is refused with a null result. The genuine
            // package is refused under route D.
            Assert.False(CrossStoryBiography.TryLoadBoundary(CrossStoryBiography.SaveBoundary(altered), "A", out var loaded));
            Assert.Null(loaded);
            Assert.False(CrossStoryBiography.TryLoadBoundary(CrossStoryBiography.SaveBoundary(package), "D", out _));
        }

        [Fact]
        public void SpineVerifierRunsToItsEndWithEveryCheckPassing()
        {
            using var boot = new Boot("PartnerDemo", 1);
            var report = Report<SpineVerifier.Report>(Verify(boot, SpineVerifier.Run, "SPINE_VERIFIER_DONE"), "spine-verifier.json");
            Assert.Equal("PARTIAL", report.verdict);
            // No test may fail, though the verdict is still PARTIAL.
            Assert.DoesNotContain(report.tests, t => t.status == "FAIL");
        }

        [Fact]
        public void CharacterSpineVerifierRunsToItsEndWithNoIntegrityFailure()
        {
            using var boot = new Boot("PartnerDemo", 1);
            var app = Verify(boot, CharacterSpineVerifier.Run, "CHARACTER_SPINE_VERIFIER_DONE");
            var report = Report<CharacterSpineVerifier.Report>(app, "character-spine-verifier.json");
            Assert.NotEqual("FAIL", report.verdict);
            Assert.True(report.tests.Count(t => t.status == "PASS") > 80);
            // The scenario ledger holds exactly 8 StageEntered events, and none of them has a
            // cause.
            var stages = Report<ThirdRouteState>(app, "character-A-scenario-ledger.json").events.Where(e => e.kind == "StageEntered").ToList();
            Assert.Equal(8, stages.Count);
            Assert.All(stages, e => Assert.Empty(e.causes));
        }

        [Fact]
        public void AResidentWhoMendsTheLineBeforeStageEightMendsThePromise()
        {
            using var boot = new Boot("PartnerDemo", 1);
            var app = App; app.BeginLivingFixture();
            var runtime = new CrossStoryRuntime(app.World, app.Zone, app.Living); runtime.Restart("A");
            // Ticks World, Living and the runtime together until stage BP5, for at most 10000
            // ticks.
            for (int i = 0; i < 10000 && runtime.State.stageId != "BP5"; i++) { app.World.Tick(.02f); app.Living.Tick(.02f); runtime.Tick(.02f); }
            Assert.Equal("broken", app.Living.State.promise);
            // Picks the first resident that has a decision on record and sets it on the line
            // repair from step 0.
            var resident = app.Living.State.agents.First(a => runtime.Context.decisions.Any(d => d.agentId == a.id));
            resident.task = "repair-line"; resident.step = 0;
            // Reaching the resident turns the pump on and moves the promise from broken to mended.
            runtime.Reach(app.Living, resident);
            Assert.True(app.World.PumpActive);
            Assert.Equal("mended", app.Living.State.promise);
        }

        [Fact]
        public void CrossStoryVerifierRunsToItsEndWithNoIntegrityFailure()
        {
            using var boot = new Boot("PartnerDemo", 1);
            var report = Report<CrossStoryVerifier.Report>(Verify(boot, CrossStoryVerifier.Run, "CROSS_STORY_VERIFIER_DONE"), "cross-story-verifier.json");
            Assert.NotEqual("FAIL", report.verdict);
            // Requires the named provenance test to be present and passing.
            Assert.Contains(report.tests, t => t.name == "A_actual_v16_field_provenance" && t.status == "PASS");
        }
    }
}
