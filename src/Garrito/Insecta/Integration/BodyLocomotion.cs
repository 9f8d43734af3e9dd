/*
 * Drives the player's insect body as a state machine that moves through Airborne, Approach,
 * Landing, Contact, Grounded, TakeoffPrep and Takeoff, and back to Airborne, advanced once per
 * Tick. Each tick runs the current state's step, solves the six legs with LegIK and writes exactly
 * one pose through BodyRig. BodyPhysiology supplies each mode's speed, thrust and cost and holds
 * the reserve those steps spend, while PerchSensing decides whether RequestLanding may start an
 * approach. Perch is the shared index that Target reads: it is set before Approach and returns to
 * -1 on leaving Takeoff, on an abort or on Reset.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Garrito.Insecta.Integration
{
    // The flight muscles' reserve (spent in the air, won back at rest), the slower metabolic store, the
    // wings and the chosen flight mode. Each mode trades speed for cost and braking distance.
    public sealed class BodyPhysiology
    {
        public bool ResonanceRequested;
        public FlightMode Mode = FlightMode.Cruise;
        public float Reserve = 1f, MetabolicEnergy = 1f, LeftWing = 1f;
        public Vector3 Wind;
        /// <summary>
        /// Fly reads this and caps the wanted vertical speed at -.12, so a nearly spent body can
        /// only sink.
        /// </summary>
        public bool ControlledDescentRequired => Reserve < .1f;
        /// <summary>
        /// Any mode other than DriftObserve or Cruise falls to the last branch and gets the
        /// FocusDash values. Example: Cruise flies at .6, speeds up at 1.6 per second and costs
        /// .012 reserve per second at full effort.
        /// </summary>
        public static float Speed(FlightMode m) => m == FlightMode.DriftObserve ? .3f : m == FlightMode.Cruise ? .6f : .95f;
        public static float Thrust(FlightMode m) => m == FlightMode.DriftObserve ? 1.2f : m == FlightMode.Cruise ? 1.6f : 2.4f;
        public static float Cost(FlightMode m) => m == FlightMode.DriftObserve ? .006f : m == FlightMode.Cruise ? .012f : .03f;
        /// <summary>
        /// Reserve is clamped to 0..1, but metabolic energy only has a floor at 0.
        /// </summary>
        public void Spend(float reserve, float energy) { Reserve = Mathf.Clamp01(Reserve - reserve); MetabolicEnergy = Mathf.Max(0, MetabolicEnergy - energy); }
    }

    // The visual model and the one pose writer a tick may have; a second write in a tick is a conflict.
    public sealed class BodyRig
    {
        public GameObject Model;
        public int OwnershipConflicts;
        public string LastPoseWriter = "";
        /// <summary>
        /// Starting at -1 means the first write is never a conflict; BodyLocomotion passes its tick
        /// counter, which starts at 1.
        /// </summary>
        int tick = -1;
        public void Write(string writer, int now, Quaternion pose)
        {
            // The conflict is counted, but the pose is still overwritten, so the last writer in a
            // tick wins.
            if (tick == now) OwnershipConflicts++;
            tick = now; LastPoseWriter = writer; Model.transform.localRotation = pose;
        }
    }

    // Six two-segment legs solved analytically each tick; feet plant on the perch and step in tripods.
    public sealed class LegIK
    {
        public sealed class Leg
        {
            public Vector3 Foot, Knee; public bool Planted; public float MaxLengthDrift; public bool Reachable = true;
            /// <summary>
            /// swing counts the ticks left in a step, and from is where that step began.
            /// </summary>
            internal int swing; internal Vector3 from;
        }
        /// <summary>
        /// A leg reaches at most Upper + Lower = .105, and a planted foot that drifts more than
        /// Stride from its target triggers a step.
        /// </summary>
        const float Upper = .045f, Lower = .06f, Stride = .025f;
        /// <summary>
        /// Legs 0-2 sit front-left, middle-right and rear-left, and legs 3-5 mirror them, so each
        /// group of three indices is one tripod.
        /// </summary>
        static readonly Vector3[] Hip = { new Vector3(-.03f, 0, .035f), new Vector3(.03f, 0, 0), new Vector3(-.03f, 0, -.035f), new Vector3(.03f, 0, .035f), new Vector3(-.03f, 0, 0), new Vector3(.03f, 0, -.035f) };
        /// <summary>
        /// These are foot offsets from the body centre. Four have length about .067 and two have
        /// length .065, so a perch of radius .066 holds only two feet.
        /// </summary>
        public static readonly Vector3[] Rest = { new Vector3(-.05f, 0, .045f), new Vector3(.065f, 0, 0), new Vector3(-.05f, 0, -.045f), new Vector3(.05f, 0, .045f), new Vector3(-.065f, 0, 0), new Vector3(.05f, 0, -.045f) };
        public readonly Leg[] Legs = Enumerable.Range(0, 6).Select(_ => new Leg()).ToArray();
        public int Contacts => Legs.Count(l => l.Planted);
        public float MaxError;
        public int Steps;
        public IEnumerable<Leg> Diagnostics() => Legs;

        /// <summary>
        /// Projects body + Rest[i] onto the plane through surface by removing its offset along
        /// normal, which assumes normal has unit length.
        /// </summary>
        static Vector3 Target(Vector3 body, int i, Vector3 surface, Vector3 normal) { var p = body + Rest[i]; return p - normal * Vector3.Dot(p - surface, normal); }
        public void Lift() { foreach (var l in Legs) { l.Planted = false; l.swing = 0; } }
        // Contact: the next free leg reaches down to the surface.
        public bool PlantNext(Vector3 body, Vector3 surface, Vector3 normal)
        {
            // Plants one leg per call in index order, so Contact needs six ticks: the first five
            // calls return false, and the sixth returns true.
            for (int i = 0; i < 6; i++) if (!Legs[i].Planted) { Legs[i].Foot = Target(body, i, surface, normal); Legs[i].Planted = true; return Contacts == 6; }
            return true;
        }
        // Grounded: a lagging tripod lifts and swings to its new hold while the other tripod stands.
        public void Walk(Vector3 body, Vector3 surface, Vector3 normal)
        {
            // Only one tripod may swing at a time.
            bool swinging = Legs.Any(l => l.swing > 0);
            for (int i = 0; i < 6 && !swinging; i++)
                if (Legs[i].Planted && Vector3.Distance(Legs[i].Foot, Target(body, i, surface, normal)) > Stride)
                {
                    // i / 3 * 3 picks legs 0-2 or 3-5, so the first drifted planted leg lifts its
                    // whole tripod for four ticks.
                    for (int k = i / 3 * 3; k < i / 3 * 3 + 3; k++) { Legs[k].Planted = false; Legs[k].swing = 4; Legs[k].from = Legs[k].Foot; }
                    swinging = true;
                }
            for (int i = 0; i < 6; i++)
            {
                var l = Legs[i]; if (l.swing <= 0) continue;
                var to = Target(body, i, surface, normal);
                // The target is recomputed every tick so the foot follows the moving body. The
                // Lerp fraction runs .25, .5, .75 and then 1 as swing counts down from 4, with the
                // foot held .01 off the surface except on the last tick.
                l.Foot = Vector3.Lerp(l.from, to, 1 - (l.swing - 1) / 4f) + normal * (l.swing > 1 ? .01f : 0);
                // Steps counts each leg that lands, so it gains three per tripod step.
                if (--l.swing == 0) { l.Foot = to; l.Planted = true; Steps++; }
            }
        }
        public void Solve(Vector3 body, bool ground, Vector3 surface, Vector3 normal)
        {
            // MaxError covers only this call, whereas MaxLengthDrift keeps its maximum across
            // calls and is never cleared.
            MaxError = 0;
            for (int i = 0; i < 6; i++)
            {
                var l = Legs[i]; var hip = body + Hip[i];
                // In the air, all six feet hang at a fixed pose under their hips; on the ground,
                // only free feet that are not swinging hang there.
                if (!ground || (!l.Planted && l.swing == 0)) l.Foot = hip + Rest[i] * .4f - Vector3.up * .03f;
                var to = l.Foot - hip; float d = to.magnitude;
                // Reachability is judged on the unclamped distance.
                l.Reachable = d <= Upper + Lower;
                // Uses the law of cosines, and the clamp keeps the divisor non-zero and the square
                // root real. Example: at reach .08, along = (.002025 - .0036 + .0064) / .16 ≈
                // .030, so the knee rises about .033 off the hip-foot line.
                float reach = Mathf.Clamp(d, .001f, Upper + Lower - 1e-4f), along = (Upper * Upper - Lower * Lower + reach * reach) / (2 * reach);
                // This is world up with its part along the leg removed, so knees bend upward; for
                // a leg pointing straight up or down it is zero and the knee lies on the line.
                var dir = to.normalized; var pole = (Vector3.up - dir * Vector3.Dot(Vector3.up, dir)).normalized;
                l.Knee = hip + dir * along + pole * Mathf.Sqrt(Mathf.Max(0, Upper * Upper - along * along));
                // The lower segment is aimed at the clamped reach point, so its tip meets the foot
                // when the foot is reachable and falls short when it is not.
                var end = l.Knee + (hip + dir * reach - l.Knee).normalized * Lower;
                l.MaxLengthDrift = Mathf.Max(l.MaxLengthDrift, Mathf.Max(Mathf.Abs(Vector3.Distance(hip, l.Knee) - Upper), Mathf.Abs(Vector3.Distance(l.Knee, end) - Lower)));
                // For each planted foot, the error is its distance off the surface plane plus,
                // when the foot is reachable, the gap between the leg tip and the foot.
                if (l.Planted) MaxError = Mathf.Max(MaxError, Mathf.Abs(Vector3.Dot(l.Foot - surface, normal)) + Vector3.Distance(end, l.Foot) * (l.Reachable ? 1 : 0));
            }
        }
    }

    // What the body can tell of a perch from where it is: geometry, wetness, wind, a clear line and how
    // many feet find a hold.
    public static class PerchSensing
    {
        public static PerchAssessment Evaluate(BodyLocomotion c, int perchIndex)
        {
            var p = c.Zone.Perches[perchIndex]; var at = c.Body.position;
            var a = new PerchAssessment { Distance = Vector3.Distance(at, p.Center) };
            a.SlopeDegrees = Mathf.Acos(Mathf.Clamp(Vector3.Dot(p.Normal, Vector3.up), -1, 1)) * Mathf.Rad2Deg;
            a.WindRisk = c.Physiology.Wind.magnitude * p.Exposure;
            Vector3 to = p.Center + p.Normal * .05f - at;
            // This is binary: 1 if any occluder-layer hit lies on the line to a point .05 off the
            // surface along its normal, and 0 otherwise.
            a.ObstructionRisk = Physics.Raycast(at, to, out _, to.magnitude, 1 << DistrictZone.OccluderLayer) ? 1 : 0;
            // Counts the rest offsets that fit within the perch radius, not the actual feet.
            a.ReachableFeet = LegIK.Rest.Count(r => r.magnitude <= p.Radius);
            a.Reachable = a.Distance <= 3f && a.ObstructionRisk < .5f;
            bool wet = p.Wettable && c.World.WaterFlow > 0;
            // Checks run in priority order and only the first failure is reported. Example: a wet
            // perch with a 50° slope reads "slope 50 deg too steep". Only the final branch ends in
            // "accepted", which is what the next line tests.
            a.Reason = !p.Collider.enabled ? "surface gone" : a.SlopeDegrees > 40 ? "slope " + a.SlopeDegrees.ToString("0") + " deg too steep" : a.ReachableFeet < 4 ? "only " + a.ReachableFeet + " feet find a hold" : wet ? "wet surface under the spray" : a.WindRisk > .3f ? "wind risk " + a.WindRisk.ToString("0.00") : !a.Reachable ? "no clear reach" : p.Category + " accepted";
            a.Accepted = a.Reason.EndsWith("accepted");
            return a;
        }
    }

    // The player's insect body: free flight in three dimensions, perching through approach, landing and
    // contact, walking and resting on the perch, and takeoff, with only the state changes a body can make.
    public sealed class BodyLocomotion
    {
        /// <summary>
        /// This is the spawn and Reset position; Tick's bounds check is centred on its z of 1.
        /// </summary>
        public static readonly Vector3 Home = new Vector3(-1.8f, .85f, 1f);
        /// <summary>
        /// Radius pads collision rays in Move, Stand is the standing height above the perch centre
        /// along its normal, and Hover is both where an approach stops and where a takeoff ends.
        /// </summary>
        const float Radius = .05f, Stand = .03f, Hover = .12f;
        public Transform Body;
        public BodyLocomotionState State;
        public BodyRig Rig = new BodyRig();
        public LegIK IK = new LegIK();
        public BodyPhysiology Physiology = new BodyPhysiology();
        public DistrictWorld World; public DistrictZone Zone;
        public PerchAssessment LastPerchAssessment;
        public readonly Dictionary<string, int> TransitionCounts = new Dictionary<string, int>();
        public readonly List<string> TransitionLog = new List<string>();
        public Vector3 Velocity; public float AppliedAsymmetricDrift;
        // Resets counts hidden recoveries only (the body thrown out of the district), never a named Reset.
        public int CollisionStops, TakeoffsBlocked, UnsafePerchRejects, DynamicPerchAborts, Resets, Landings, FailedLandings, Aborts, ObstacleReroutes;
        public int Perch = -1;
        /// <summary>
        /// air is the velocity through the air, to which Move adds .6 of the wind; ticks counts
        /// Tick calls and is passed to Rig.Write.
        /// </summary>
        Vector3 air; float stateTime; int ticks;

        public BodyLocomotion(Transform body, DistrictWorld world, DistrictZone zone) { Body = body; World = world; Zone = zone; Body.position = Home; }
        /// <summary>
        /// This is valid only while Perch indexes a perch.
        /// </summary>
        BodyPerch Target => Zone.Perches[Perch];

        void Enter(BodyLocomotionState next)
        {
            string key = State + "->" + next;
            TransitionCounts[key] = TransitionCounts.TryGetValue(key, out int n) ? n + 1 : 1;
            TransitionLog.Add(State + " -> " + next + " @tick " + ticks);
            // Resetting stateTime here gives TakeoffPrep a fresh .1 s timer.
            State = next; stateTime = 0;
        }

        // A named, explicit reset: the body starts again airborne at home, rested and whole.
        public void Reset(string reason)
        {
            TransitionLog.Add("RESET " + reason + " @tick " + ticks);
            // This sets State directly, so a reset appears in TransitionLog but not in
            // TransitionCounts, and the counters keep their values.
            State = BodyLocomotionState.Airborne; Body.position = Home; air = Velocity = Vector3.zero; Perch = -1; stateTime = 0;
            // A new BodyPhysiology replaces the old one, so any caller still holding the previous
            // object keeps its old values.
            Physiology = new BodyPhysiology(); IK.Lift(); IK.Solve(Home, false, Home, Vector3.up);
        }

        public bool RequestLanding(int perch)
        {
            // A request made outside Airborne or with a bad index fails without being counted.
            if (State != BodyLocomotionState.Airborne || perch < 0 || perch >= Zone.Perches.Length) return false;
            LastPerchAssessment = PerchSensing.Evaluate(this, perch);
            if (!LastPerchAssessment.Accepted)
            {
                FailedLandings++;
                // Only geometric failures (slope or footing) count as unsafe; wet, windy or
                // blocked perches do not.
                if (LastPerchAssessment.SlopeDegrees > 40 || LastPerchAssessment.ReachableFeet < 4) UnsafePerchRejects++;
                return false;
            }
            // Perch is set before entering Approach so Target is valid on the next tick.
            Perch = perch; Enter(BodyLocomotionState.Approach); return true;
        }

        public bool RequestTakeoff()
        {
            if (State != BodyLocomotionState.Grounded) return false;
            // The reserve bar of .15 sits above the .1 at which flight forces a descent.
            if (Physiology.LeftWing < .5f || Physiology.Reserve < .15f) { TakeoffsBlocked++; return false; }
            Enter(BodyLocomotionState.TakeoffPrep); return true;
        }

        void Move(Vector3 step)
        {
            float length = step.magnitude; if (length < 1e-9f) return;
            // Adding Radius to the ray length stops the body that far short of any occluder.
            if (Physics.Raycast(Body.position, step, out var hit, length + Radius, 1 << DistrictZone.OccluderLayer))
            {
                CollisionStops++;
                // The slide is the step with its part into the surface removed; it is taken only
                // if its own ray is clear, and otherwise the body stays put this tick.
                var slide = step - hit.normal * Vector3.Dot(step, hit.normal);
                if (slide.sqrMagnitude > 1e-12f && !Physics.Raycast(Body.position, slide, out _, slide.magnitude + Radius, 1 << DistrictZone.OccluderLayer)) { ObstacleReroutes++; step = slide; }
                else step = Vector3.zero;
                // Removes only the part of air that points into the surface, which keeps motion
                // along or away from it.
                air -= hit.normal * Mathf.Min(0, Vector3.Dot(air, hit.normal));
            }
            // Enforces a floor of .06 on y whatever the colliders say.
            var p = Body.position + step; p.y = Mathf.Max(p.y, .06f); Body.position = p;
        }

        // The wings hold the wanted ground course against the wind as far as the mode's airspeed allows.
        void Fly(float dt, Vector3 desired)
        {
            var ph = Physiology; float wing = Mathf.Clamp01(ph.LeftWing), most = BodyPhysiology.Speed(ph.Mode) * 1.1f;
            if (ph.ControlledDescentRequired) desired.y = Mathf.Min(desired.y, -.12f);
            // Wing health scales the wanted course between half and full, and subtracting .6 of
            // the wind cancels the wind Move adds back. Example: Cruise in still air heading for
            // .6 forward reaches it in .375 s at 1.6 per second.
            air = Vector3.MoveTowards(air, Vector3.ClampMagnitude(desired * (.5f + .5f * wing) - ph.Wind * .6f, most), BodyPhysiology.Thrust(ph.Mode) * dt);
            AppliedAsymmetricDrift = -(1 - wing) * .5f;
            // A wing at .5 pushes air.x by -.25 per second each tick, and the next MoveTowards
            // partly pulls it back.
            air.x += AppliedAsymmetricDrift * dt;
            Move(Vector3.ClampMagnitude(air + ph.Wind * .6f, 1.05f) * dt);
            float effort = .3f + .7f * Mathf.Clamp01(air.magnitude / BodyPhysiology.Speed(ph.Mode));
            // Effort runs from .3 to 1 with airspeed, and a damaged wing multiplies the cost up to
            // three times. Example: Cruise at full speed with a whole wing and dt .02 spends
            // .00024 reserve and .00006 energy.
            float spend = BodyPhysiology.Cost(ph.Mode) * effort * (1 + 2 * (1 - wing)) * dt;
            ph.Spend(spend, spend * .25f);
        }

        bool SurfaceLost()
        {
            // Only Approach and Landing call this, so a collider disabled under a grounded body is
            // not noticed here.
            if (Target.Collider.enabled) return false;
            DynamicPerchAborts++; Aborts++;
            LastPerchAssessment.Accepted = false; LastPerchAssessment.Reason = "surface lost mid-approach";
            air *= .5f; Enter(BodyLocomotionState.Airborne); Perch = -1; return true;
        }

        public void Tick(float dt, Vector3 input)
        {
            // Counting the tick first gives each Rig.Write a new tick number, so a normal tick
            // makes no conflict.
            ticks++; stateTime += dt;
            Vector3 before = Body.position; var ph = Physiology; bool ground = false; string writer = "FlightPose";
            switch (State)
            {
                case BodyLocomotionState.Airborne:
                    Fly(dt, Vector3.ClampMagnitude(input, 1) * BodyPhysiology.Speed(ph.Mode)); break;
                case BodyLocomotionState.Approach:
                    if (SurfaceLost()) break;
                    var hover = Target.Center + Target.Normal * Hover; var to = hover - Body.position; float d = to.magnitude;
                    // Speed is the smallest of the mode speed, .35 and 2.5 d + .01, so the body
                    // slows near the hover point. Example: at d = .04 it moves at .11.
                    Fly(dt, to.normalized * Mathf.Min(Mathf.Min(BodyPhysiology.Speed(ph.Mode), .35f), d * 2.5f + .01f));
                    if (Vector3.Distance(Body.position, hover) < .015f) { air = Vector3.zero; Enter(BodyLocomotionState.Landing); }
                    break;
                case BodyLocomotionState.Landing:
                    if (SurfaceLost()) break;
                    writer = "LandingPose"; ground = true;
                    // Slides straight toward the standing point at .25 per second without Move, so
                    // no collision checks apply, and it pays DriftObserve cost whatever the mode.
                    Body.position = Vector3.MoveTowards(Body.position, Target.Center + Target.Normal * Stand, .25f * dt);
                    ph.Spend(BodyPhysiology.Cost(FlightMode.DriftObserve) * dt, .0005f * dt);
                    // MoveTowards lands exactly on the point, so this threshold is always met.
                    if (Vector3.Distance(Body.position, Target.Center + Target.Normal * Stand) < 1e-4f) Enter(BodyLocomotionState.Contact);
                    break;
                case BodyLocomotionState.Contact:
                    writer = "GroundIK"; ground = true;
                    // A landing is counted only once all six feet are planted.
                    if (IK.PlantNext(Body.position, Target.Center, Target.Normal)) { Enter(BodyLocomotionState.Grounded); Landings++; }
                    break;
                case BodyLocomotionState.Grounded:
                    writer = "GroundIK"; ground = true;
                    // Input is projected onto the perch plane before walking.
                    var walk = input - Target.Normal * Vector3.Dot(input, Target.Normal);
                    if (walk.sqrMagnitude > 1e-6f)
                    {
                        var p = Body.position + Vector3.ClampMagnitude(walk, 1) * .12f * dt;
                        var off = p - Target.Center; off -= Target.Normal * Vector3.Dot(off, Target.Normal);
                        // Keeps the body within Radius - .07 of the centre at Stand height; a
                        // perch of radius .2 leaves .13 of room.
                        Body.position = Target.Center + Vector3.ClampMagnitude(off, Target.Radius - .07f) + Target.Normal * Stand;
                        ph.Spend(0, .002f * dt);
                    }
                    else { ph.Reserve = Mathf.Min(1, ph.Reserve + .02f * dt); ph.Spend(0, .0005f * dt); }
                    // Runs after the body moves, so feet left more than Stride behind start a
                    // tripod step.
                    IK.Walk(Body.position, Target.Center, Target.Normal);
                    break;
                case BodyLocomotionState.TakeoffPrep:
                    writer = "TakeoffPose"; ground = true;
                    if (stateTime >= .1f) { IK.Lift(); Enter(BodyLocomotionState.Takeoff); }
                    break;
                case BodyLocomotionState.Takeoff:
                    // Target is still valid here because Perch is cleared only on leaving this
                    // state.
                    Body.position += Target.Normal * .35f * dt; ph.Spend(BodyPhysiology.Cost(ph.Mode) * dt, .0005f * dt);
                    // Climbing from Stand (.03) to Hover (.12) at .35 per second takes about .26
                    // s, and the body leaves with an airspeed of .2 along the normal.
                    if (Vector3.Dot(Body.position - Target.Center, Target.Normal) >= Hover) { air = Target.Normal * .2f; Enter(BodyLocomotionState.Airborne); Perch = -1; }
                    break;
            }
            bool onPerch = ground && Perch >= 0;
            // Feet are solved against the perch only in ground states that have a perch; otherwise
            // the body and world up are passed, and the legs dangle.
            IK.Solve(Body.position, onPerch, onPerch ? Target.Center : Body.position, onPerch ? Target.Normal : Vector3.up);
            // Ground states hold the model level, while in the air pitch and roll follow airspeed
            // at 30° per unit, capped at 20°. Example: air.z of .6 gives 18° of pitch.
            Rig.Write(writer, ticks, ground ? Quaternion.identity : Quaternion.Euler(Mathf.Clamp(air.z * 30, -20, 20), 0, Mathf.Clamp(-air.x * 30, -20, 20)));
            var at = Body.position;
            // A NaN in any coordinate makes the sum NaN. There is no lower y bound because Move
            // floors y at .06; this path alone increments Resets.
            if (float.IsNaN(at.x + at.y + at.z) || Mathf.Abs(at.x) > 8 || at.y > 8 || Mathf.Abs(at.z - 1) > 8) { Reset("hidden recovery: body left the district"); Resets++; }
            // Velocity is the actual displacement over dt, so it also includes a recovery jump
            // back to Home.
            Velocity = (Body.position - before) / dt;
        }
    }
}
