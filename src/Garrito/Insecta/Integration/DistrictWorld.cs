using System;
using System.Collections.Generic;
using UnityEngine;

namespace Garrito.Insecta.Integration
{
    // The first district's physical state, kept whole so that a save holds it (LivingState.world).
    [Serializable] public sealed class DistrictWorldState
    {
        public bool pumpActive = true, weatherStrong, waterEnabled, biologicalActive = true, spindleStalled, bypassOpen, leak, laneClosed;
        public float reservoir = 6f, drained, flowCarry, phase, time, wear = .35f, leaked, leakCarry;
    }

    // The district's world: the reservoir and its pump, the water line to the spray, the weather and its
    // wind field, and a small beetle walking a bounded loop. Water moves in quanta of 1/256, so every
    // transfer is exact and the district's water account holds to the last bit.
    public sealed class DistrictWorld
    {
        public const float Quantum = 1f / 256f;
        public static readonly Vector3 WaterOutlet = new Vector3(1.95f, .35f, 1.15f), PumpHousing = new Vector3(2.15f, .45f, 1.5f), BeetleLoop = new Vector3(-.6f, .35f, 2f);
        public DistrictWorldState S = new DistrictWorldState();
        // The lane between the hub and the pump, a layer-8 mass while it is closed.
        public Collider LaneBarrier;
        public readonly List<BodySensory.Emitter> Emitters = new List<BodySensory.Emitter>
        {
            new BodySensory.Emitter { Channel = BodySensory.Channel.Water, Position = WaterOutlet },
            new BodySensory.Emitter { Channel = BodySensory.Channel.Mechanical, Position = PumpHousing },
            new BodySensory.Emitter { Channel = BodySensory.Channel.BiologicalBuzz },
        };

        public DistrictWorld() { Tick(0); }
        public bool PumpActive { get => S.pumpActive; set => S.pumpActive = value; }
        public bool WeatherStrong { get => S.weatherStrong; set => S.weatherStrong = value; }
        public bool WaterEnabled { get => S.waterEnabled; set => S.waterEnabled = value; }
        public bool BiologicalActive { get => S.biologicalActive; set => S.biologicalActive = value; }
        public float Reservoir { get => S.reservoir; set => S.reservoir = value; }
        public float Drained { get => S.drained; set => S.drained = value; }
        // Units a second through the open line: the pump lifts, the valve lets it out to the spray.
        public float WaterFlow => S.pumpActive && S.waterEnabled && S.reservoir >= Quantum ? .25f : 0f;

        public void Reset() { S = new DistrictWorldState(); Tick(0); }
        public DistrictWorldState CaptureState() => JsonUtility.FromJson<DistrictWorldState>(JsonUtility.ToJson(S));
        public void RestoreState(DistrictWorldState state) { S = JsonUtility.FromJson<DistrictWorldState>(JsonUtility.ToJson(state)); Tick(0); }

        public void Tick(float dt)
        {
            S.time += dt;
            if (WaterFlow > 0)
            {
                S.flowCarry += WaterFlow * dt;
                while (S.flowCarry >= Quantum && S.reservoir >= Quantum) { S.flowCarry -= Quantum; S.reservoir -= Quantum; S.drained += Quantum; }
            }
            if (S.leak)
            {
                S.leakCarry += .02f * dt;
                while (S.leakCarry >= Quantum && S.reservoir >= Quantum) { S.leakCarry -= Quantum; S.reservoir -= Quantum; S.drained += Quantum; S.leaked += Quantum; }
            }
            if (LaneBarrier) LaneBarrier.enabled = S.laneClosed;
            if (S.pumpActive) S.wear = Mathf.Min(1, S.wear + .003f * dt);
            if (S.biologicalActive) S.phase = (S.phase + .4f * dt) % (2 * Mathf.PI);
            Emitters[2].Position = BeetleLoop + new Vector3(Mathf.Cos(S.phase), 0, Mathf.Sin(S.phase)) * .25f;
        }

        // What a source gives off as the world stands: spray while water flows, the running pump, the beetle.
        public float Power(BodySensory.Channel c) => c == BodySensory.Channel.Water ? (WaterFlow > 0 ? 1f : 0f) : c == BodySensory.Channel.Mechanical ? (S.pumpActive ? .8f : 0f) : S.biologicalActive ? .6f : 0f;

        // Air moving east and a little up: stronger with height, stirred by the pump's exhaust and by weather.
        public Vector3 SampleWind(Vector3 p)
        {
            float height = Mathf.Clamp01((p.y - .3f) / 1.75f);
            return new Vector3(.98f, .2f, 0).normalized * height * ((S.pumpActive ? .22f : .05f) + (S.weatherStrong ? .28f : 0f));
        }
    }

    // A surface the body can stand on: its placeholder object carries the collider that can vanish.
    public sealed class BodyPerch
    {
        public Vector3 Center, Normal = Vector3.up;
        public float Radius, Exposure = 1f;
        public string Category;
        public bool Wettable;
        public Collider Collider;
    }

    // The district's layout: the perches, the authored upper and lower routes between the west perch and
    // the east perch by the pump, and the layer-8 masses that block flight, sight and sound.
    public sealed class DistrictZone
    {
        public const int OccluderLayer = 8;
        public BodyPerch[] Perches;
        public Vector3[] UpperRoute = { new Vector3(-1.8f, .85f, 1f), new Vector3(-1.2f, 1.5f, 1f), new Vector3(0, 2.05f, 1f), new Vector3(1.2f, 1.5f, 1f), new Vector3(1.75f, .85f, .95f) };
        public Vector3[] LowerRoute = { new Vector3(-1.8f, .85f, 1f), new Vector3(-1f, .55f, .7f), new Vector3(0, .5f, .6f), new Vector3(1f, .55f, .7f), new Vector3(1.75f, .85f, .95f) };

        // center, tilt in degrees, radius, category, wet when the spray runs
        static readonly (Vector3 c, float tilt, float r, string kind, bool wet)[] Layout =
        {
            (new Vector3(-1.8f, .5f, 1f), 0, .17f, "leaf", false), (new Vector3(-1.25f, .42f, 1.7f), 0, .16f, "leaf", false),
            (new Vector3(-.6f, .7f, .4f), 15, .14f, "stem", false), (new Vector3(0, .9f, 2.2f), 0, .15f, "stone", false),
            (new Vector3(.7f, .6f, .3f), 10, .13f, "stem", false), (new Vector3(1.75f, .5f, .95f), 0, .17f, "pipe", false),
            (new Vector3(1.2f, .8f, 2.1f), 70, .15f, "wall", false), (new Vector3(-.2f, 1.1f, 1f), 0, .03f, "thorn", false),
            (new Vector3(-2.3f, .9f, .6f), 0, .12f, "ledge", false), (new Vector3(2.3f, .9f, .6f), 0, .12f, "ledge", false),
            (new Vector3(-1.5f, 1.3f, 2.2f), 20, .13f, "leaf", false), (new Vector3(1.5f, 1.3f, 2.2f), 20, .13f, "leaf", false),
            (new Vector3(-.9f, 1.6f, .9f), 0, .12f, "twig", false), (new Vector3(.9f, 1.6f, .9f), 0, .12f, "twig", false),
            (new Vector3(0, 1.9f, 1.6f), 0, .14f, "mast", false), (new Vector3(-2f, .25f, 2.2f), 0, .2f, "stone", false),
            (new Vector3(-.4f, .55f, 1.9f), 0, .16f, "stone", false), (new Vector3(.5f, .3f, 2.3f), 0, .18f, "stone", false),
            (new Vector3(1f, .35f, 1.6f), 12, .15f, "root", false), (new Vector3(-1.1f, .35f, .5f), 12, .15f, "root", false),
            (new Vector3(1.9f, .3f, 1.35f), 0, .15f, "stone", true),
        };

        public Collider LaneBarrier;

        public DistrictZone(Transform parent)
        {
            Perches = new BodyPerch[Layout.Length];
            for (int i = 0; i < Layout.Length; i++)
            {
                var l = Layout[i]; var tilt = Quaternion.AngleAxis(l.tilt, Vector3.right);
                var g = GameObject.CreatePrimitive(PrimitiveType.Cube); g.name = "Perch " + i + " " + l.kind; g.transform.SetParent(parent, false);
                g.transform.position = l.c - tilt * Vector3.up * .01f; g.transform.rotation = tilt; g.transform.localScale = new Vector3(l.r * 2, .02f, l.r * 2);
                Perches[i] = new BodyPerch { Center = l.c, Normal = tilt * Vector3.up, Radius = l.r, Category = l.kind, Wettable = l.wet, Exposure = .5f + l.c.y * .5f, Collider = g.GetComponent<Collider>() };
            }
            foreach (var (at, size, name) in new[] { (new Vector3(-1f, .3f, 2.6f), new Vector3(.5f, .6f, .3f), "Regulator housing"), (new Vector3(2.35f, .35f, 2.4f), new Vector3(.4f, .7f, .4f), "Reservoir tank") })
            {
                var g = GameObject.CreatePrimitive(PrimitiveType.Cube); g.name = name; g.layer = OccluderLayer;
                g.transform.SetParent(parent, false); g.transform.position = at; g.transform.localScale = size;
            }
            var lane = GameObject.CreatePrimitive(PrimitiveType.Cube); lane.name = "Lane collapse"; lane.layer = OccluderLayer;
            lane.transform.SetParent(parent, false); lane.transform.position = new Vector3(1f, .62f, 1.5f); lane.transform.localScale = new Vector3(.15f, .7f, .8f);
            LaneBarrier = lane.GetComponent<Collider>(); LaneBarrier.enabled = false;
        }
    }

    // What the flight camera adds to the view: a periphery vignette with speed, none under reduced motion.
    public sealed class FlightView
    {
        public bool ReducedMotion;
        public float PeripheryOpacity { get; private set; }
        public void Update(float speed) { PeripheryOpacity = ReducedMotion ? 0f : Mathf.Clamp01(speed / .95f) * .6f; }
    }
}
