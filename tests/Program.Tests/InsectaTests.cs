using System;
using System.Linq;
using Garrito.Insecta;
using Xunit;

namespace Program.Tests
{
    public class InsectaTests
    {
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
            Assert.Equal(water, sim.TotalWater);
            Assert.True(sim.S.consumed > 0);
            var ids = sim.S.events.Select(e => e.id).ToHashSet();
            Assert.All(sim.S.events, e => Assert.All(e.parents, p => Assert.True(p == "T0" || ids.Contains(p))));
            Assert.Contains(sim.S.events, e => e.kind == "DISCONNECT");
            Assert.True(sim.Centrality().ContainsKey("Ferro"));
            Assert.False(sim.Centrality().ContainsKey("Environment"));
        }

        [Fact]
        public void WaterThatAppearsFromNowhereStopsTheTurn()
        {
            var sim = Run(2);
            sim.S.U += 5;
            Assert.Throws<InvalidOperationException>(() => sim.Step());
        }

        [Fact]
        public void RepairChainRestoresWaterAtTheRoot()
        {
            var sim = Run(6);
            Func<bool>[] chain =
            {
                () => sim.Move("Player", "F"), () => sim.Move("Player", "Q"), () => sim.RequestRepairPlan(),
                () => sim.Move("Player", "D"), () => sim.TakeRepairKit(), () => sim.Move("Player", "X"),
                () => sim.InstallBypass(), () => sim.OpenBypass(),
            };
            Assert.False(sim.OpenBypass());
            foreach (var step in chain) { Assert.True(step()); sim.Step(); }
            Assert.True(sim.S.redirected && sim.S.powered);
            int supplied = sim.S.restoredSupply, water = sim.TotalWater;
            Assert.True(supplied > 0);
            sim.Step();
            Assert.True(sim.S.restoredSupply > supplied);
            Assert.Equal(water, sim.TotalWater);
            var restore = sim.S.events.Single(e => e.kind == "RESTORE");
            var install = sim.S.events.Single(e => e.id == restore.parents.Single());
            Assert.Equal("INSTALL", install.kind);
            Assert.Contains(sim.S.events.Single(e => e.kind == "INSTRUCTION").id, install.parents);
            Assert.Equal(2, sim.S.materialUsed - sim.S.trials);
        }

        [Fact]
        public void RefusedMoveRecordsItsDeniedEventAndUsesTheTurn()
        {
            var sim = Run(1);
            Assert.True(sim.Move("Player", "F"));
            Assert.False(sim.Move("Player", "R"));
            sim.Step();
            int before = sim.S.events.Count;
            Assert.False(sim.Move("Player", "H"));
            var denied = sim.S.events.Last();
            Assert.Equal(before + 1, sim.S.events.Count);
            Assert.Equal("DENIED", denied.kind);
            Assert.Equal("Player", denied.actor);
            Assert.Equal("F", sim.Agent("Player").place);
            Assert.False(sim.Move("Player", "Q"));
            Assert.Equal(before + 1, sim.S.events.Count);
        }

        [Fact]
        public void SilexHoldsTravellersAtHisCheckpoint()
        {
            var sim = Run(4);
            Assert.True(sim.S.restricted);
            sim.Agent("Player").place = "Q";
            Assert.False(sim.Move("Player", "D"));
            Assert.Equal(sim.S.restrictionEvent, sim.S.events.Last().parents.Single());
            sim.Step();
            Assert.True(sim.Move("Player", "D"));
        }
    }
}
