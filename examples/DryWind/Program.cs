// Example: the Dry Wind district (DryWindSimulation) run for a few turns, then a move by a mover it does not know.
using System;
using Garrito.Insecta;

var sim = new DryWindSimulation();
for (int i = 0; i < 5; i++)
{
    sim.Step();
    Console.WriteLine($"turn {sim.S.turn}: {sim.S.events.Count} events, water {sim.TotalWater} (root {sim.S.U}, market {sim.S.M}, refuge {sim.S.R}, facade {sim.S.F})");
}
Console.WriteLine("move by Ghost to M: " + (sim.Move("Ghost", "M") ? "made" : "refused"));
