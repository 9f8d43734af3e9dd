/*
 * Runs a scripted verification suite against a body locomotion controller inside a Unity app, as a
 * coroutine. Run steps through nested enumerators on its own stack so that sub-tests run inline,
 * and it turns any thrown exception into a failed check. The Runner advances the simulation in
 * fixed 0.02 s ticks and collects running metrics in a Report: step size, state transitions, IK
 * drift and contacts. It also records each check as PASS, FAIL or PARTIAL, yielding a frame every
 * 25 ticks so the camera can be posed. Finish copies the controller's counters, writes JSON and
 * text reports into app.Output, resets the controller and clears app.Verifying.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace Garrito.Insecta.Integration
{
    public static class BodyIndependentVerifier
    {
        /// <summary>
        /// Nested IEnumerators yielded by the steps are pushed and driven here instead of being
        /// handed to Unity. Any other yielded value, such as null or WaitForEndOfFrame, goes to
        /// Unity. Finish runs whether the suite completes or stops on an exception.
        /// </summary>
        public static IEnumerator Run(BodyIntegrationApp app)
        {
            var runner = new Runner(app); var stack = new Stack<IEnumerator>();
            stack.Push(runner.Suite());
            while (stack.Count > 0)
            {
                object next = null; bool moved = false; Exception error = null;
                // Only MoveNext is wrapped, because C# does not allow a yield inside a try that
                // has a catch. The error is stored and handled outside the try.
                try { moved = stack.Peek().MoveNext(); if (moved) next = stack.Peek().Current; }
                catch (Exception ex) { error = ex; }
                // The first exception ends the whole suite, and the remaining steps never run.
                // Finish still writes a report, which then has at least one FAIL. For example, a
                // LINQ First call that finds no source lands here.
                if (error != null) { runner.Check("runtime_exception", false, error.ToString()); break; }
                // A finished child is popped, and the parent resumes on the next pass.
                if (!moved) { stack.Pop(); continue; }
                // A yielded IEnumerator becomes the new top of the stack, so its steps run before
                // the parent continues.
                if (next is IEnumerator child) stack.Push(child); else yield return next;
            }
            runner.Finish();
        }

        /// <summary>
        /// One check outcome. Check writes PASS or FAIL, and Partial writes PARTIAL.
        /// </summary>
        [Serializable] public class Result { public string name, status, detail; }
        /// <summary>
        /// JsonUtility serialises only these public fields. Tick keeps the running maxima and
        /// counters up to date, Route adds to routes, and Finish fills the controller totals and
        /// the verdict.
        /// </summary>
        [Serializable] public class Report
        {
            public string unity; public string build = "INSECTA First District Cell v12"; public string verdict = "PENDING";
            public string scope = "Authored enlarged .25 world-unit proof body; no biological calibration";
            public int landings, failedLandings, aborts, collisionStops, localReroutes, takeoffsBlocked, ticks, ownershipConflicts;
            public int discontinuities, impossibleTransitions, groundFlightPose, automaticWriters;
            public float maximumStep, maximumLengthDrift, settledIKMaximum, walkingIKMaximum; public int unreachableSamples;
            public List<RouteResult> routes = new List<RouteResult>(); public List<Result> tests = new List<Result>(); public List<string> transitions = new List<string>();
            public List<string> controllerTransitions = new List<string>();
            /// <summary>
            /// Both minimums start at 6 and only go down through Mathf.Min in Tick. A final 6
            /// therefore means every sample had at least 6 contacts, or that no sample was taken.
            /// </summary>
            public int minimumSettledContacts = 6, minimumWalkingContacts = 6; public string fps = "Not benchmarked: accelerated deterministic verifier renders only sampled frames";
        }
        /// <summary>
        /// Measurements for one Route run. Costs are start minus end values, so a positive number
        /// means reserve or energy was spent.
        /// </summary>
        [Serializable] public class RouteResult
        {
            public string name; public bool activeWorld, arrived; public float length, time, reserveCost, energyCost, peakWind;
            public int collisions, waypoints; public Vector3 endpoint;
        }
        /// <summary>
        /// Holds the shared state for all tests. frameTicks counts ticks since the last yielded
        /// frame and is shared by Steps, Route and JourneyLeg, so the frame cadence carries over
        /// between calls.
        /// </summary>
        sealed class Runner
        {
            public BodyIntegrationApp app; public BodyLocomotion c; public Report report = new Report();
            /// <summary>
            /// Iterators cannot return a value, so JourneyLeg reports arrival through this flag.
            /// Callers read it right after yielding the leg.
            /// </summary>
            int frameTicks; bool journeyLegReached;
            /// <summary>
            /// Passed into every TickSimulation. BasicBody and WorldSignals turn it off to isolate
            /// input, and Calm turns it back on.
            /// </summary>
            bool sampleWind = true;
            public Runner(BodyIntegrationApp a) { app = a; c = a.Controller; report.unity = Application.unityVersion; }
            public void Check(string name, bool ok,string detail) { report.tests.Add(new Result{name=name,status=ok?"PASS":"FAIL",detail=detail}); Debug.Log("BODY_VERIFY "+name+" "+(ok?"PASS":"FAIL")+" "+detail); }
            public void Partial(string name, string detail) { report.tests.Add(new Result{name=name,status="PARTIAL",detail=detail}); }
            /// <summary>
            /// SyncTransforms makes physics queries see the reset body before the next tick.
            /// </summary>
            public void Reset(string reason) { c.Reset("VERIFIER NAMED TEST RESET: "+reason); Physics.SyncTransforms(); }

            /// <summary>
            /// One fixed 0.02 s step plus bookkeeping. The position, state and writer count are
            /// taken before the step so the tick's effect can be measured.
            /// </summary>
            public void Tick(Vector3 input, bool settled=false, bool walking=false)
            {
                Vector3 before=c.Body.position; string prior=c.State.ToString();
                // Enabled Animation and Animator components are counted before each tick and added
                // to automaticWriters on every tick. For example, one enabled Animator over 100
                // ticks adds 100.
                int writersBefore=c.Rig.Model.GetComponentsInChildren<Animation>(true).Count(a=>a.enabled)+c.Rig.Model.GetComponentsInChildren<Animator>(true).Count(a=>a.enabled);
                app.TickSimulation(.02f,input,sampleWind);
                Physics.SyncTransforms();
                report.ticks++; frameTicks++; float step=Vector3.Distance(before,c.Body.position);
                report.maximumStep=Mathf.Max(report.maximumStep,step);
                // A step over 0.022 units in one 0.02 s tick, which is 1.1 units per second,
                // counts as a discontinuity. NaN is tested separately because any comparison with
                // NaN is false.
                if(float.IsNaN(step)||float.IsInfinity(step)||step>.022f) report.discontinuities++;
                string now=c.State.ToString();
                // Only one change per tick is visible here. A state entered and left within a
                // single tick never appears in transitions.
                if(now!=prior){ report.transitions.Add(prior+" -> "+now+" @tick "+report.ticks); if(!Allowed(prior,now)) report.impossibleTransitions++; }
                // The rig keeps its own conflict count, so its maximum is kept rather than summing
                // it each tick.
                report.ownershipConflicts=Mathf.Max(report.ownershipConflicts,c.Rig.OwnershipConflicts);
                report.automaticWriters+=writersBefore;
                if(now=="Grounded"&&c.Rig.LastPoseWriter.IndexOf("Flight",StringComparison.OrdinalIgnoreCase)>=0) report.groundFlightPose++;
                // Leg IK diagnostics are sampled only in the four states where feet are expected
                // on a surface.
                if(now=="Grounded"||now=="Landing"||now=="Contact"||now=="TakeoffPrep")
                    foreach(var leg in c.IK.Diagnostics()) { report.maximumLengthDrift=Mathf.Max(report.maximumLengthDrift,leg.MaxLengthDrift); if(!leg.Reachable) report.unreachableSamples++; }
                if(settled) { report.minimumSettledContacts=Mathf.Min(report.minimumSettledContacts,c.IK.Contacts); report.settledIKMaximum=Mathf.Max(report.settledIKMaximum,c.IK.MaxError); }
                if(walking) { report.minimumWalkingContacts=Mathf.Min(report.minimumWalkingContacts,c.IK.Contacts); report.walkingIKMaximum=Mathf.Max(report.walkingIKMaximum,c.IK.MaxError); }
            }
            /// <summary>
            /// A whitelist of state name pairs. Any pair not listed counts as impossible, such as
            /// Airborne to Grounded, Grounded to Approach, or an unknown name.
            /// </summary>
            static bool Allowed(string a,string b) { return (a=="Airborne"&&b=="Approach")||(a=="Approach"&&(b=="Landing"||b=="Airborne"))||(a=="Landing"&&(b=="Contact"||b=="Grounded"||b=="Airborne"))||(a=="Contact"&&(b=="Grounded"||b=="Airborne"))||(a=="Grounded"&&(b=="TakeoffPrep"||b=="Takeoff"||b=="Airborne"))||(a=="TakeoffPrep"&&(b=="Takeoff"||b=="Grounded"||b=="Airborne"))||(a=="Takeoff"&&b=="Airborne"); }
            /// <summary>
            /// Because frameTicks persists between calls, Steps(10) followed by Steps(20) yields
            /// once, on the 15th tick of the second call.
            /// </summary>
            public IEnumerator Steps(int n,Vector3 input,bool settled=false,bool walking=false) { for(int i=0;i<n;i++) { Tick(input,settled,walking); if(frameTicks>=25) { frameTicks=0; app.PoseCamera(1f); yield return null; } } }

            /// <summary>
            /// Poses the camera, then waits a frame and the end of the frame so rendering is done
            /// before the screenshot is requested. The last yield gives the capture a frame to
            /// finish.
            /// </summary>
            public IEnumerator Capture(string name)
            {
                app.PoseCamera(5f); yield return null; yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(app.Output,name+".png")); yield return null;
            }
            /// <summary>
            /// The strongest percept on the channel, or 0 when that channel has none. Confidence
            /// below works the same way.
            /// </summary>
            float Signal(BodySensory.Channel channel)=>app.Sensory.Percepts.Where(x=>x.Channel==channel).Select(x=>x.Strength).DefaultIfEmpty(0).Max();
            float Confidence(BodySensory.Channel channel)=>app.Sensory.Percepts.Where(x=>x.Channel==channel).Select(x=>x.Confidence).DefaultIfEmpty(0).Max();
            /// <summary>
            /// Resets first, then teleports the body and syncs physics so the next query sees the
            /// new position.
            /// </summary>
            void Fixture(Vector3 position, string purpose){ Reset("ISOLATED FIXTURE: "+purpose); c.Body.position=position; Physics.SyncTransforms(); Debug.Log("BODY_VERIFY EXPLICIT_ISOLATED_POSITION "+purpose+" "+position); }
            /// <summary>
            /// The controller reset comes first, then world, sensory and time. Wind sampling is
            /// re-enabled, resonance requested and the pump switched off, giving each test the same
            /// baseline.
            /// </summary>
            void Calm(string purpose){ Reset(purpose); app.World.Reset(); app.Sensory.Reset(); app.SimTime=0; sampleWind=true; c.Physiology.ResonanceRequested=true; app.World.PumpActive=false; }

            /// <summary>
            /// Steering input is the offset to the target times 5, clamped to length 1. A target
            /// 0.1 units away gives half input, and anything past 0.2 gives full input. Each
            /// waypoint has a budget of 1600 ticks, which is 32 simulated seconds, and arrival
            /// means being within 0.095 units.
            /// </summary>
            public IEnumerator Route(string name, Vector3[] points, bool active)
            {
                Calm("route "+name); app.World.PumpActive=active; app.World.WeatherStrong=false; app.World.WaterEnabled=false;
                c.Physiology.Mode=FlightMode.Cruise; var r=new RouteResult{name=name,activeWorld=active};
                float startReserve=c.Physiology.Reserve,startEnergy=c.Physiology.MetabolicEnergy; int startCollisions=c.CollisionStops;
                for(int target=0;target<points.Length;target++)
                {
                    int budget=1600;
                    while(Vector3.Distance(c.Body.position,points[target])>.095f&&budget-->0)
                    {
                        Vector3 before=c.Body.position,input=Vector3.ClampMagnitude((points[target]-before)*5,1);
                        Tick(input); r.length+=Vector3.Distance(before,c.Body.position); r.time+=.02f; r.peakWind=Mathf.Max(r.peakWind,c.Physiology.Wind.magnitude);
                        if(frameTicks>=25){frameTicks=0;app.PoseCamera(1f);yield return null;}
                    }
                    // A missed waypoint ends the route, so waypoints counts only the ones reached
                    // in order.
                    if(budget<=0) break; r.waypoints++;
                }
                r.arrived=r.waypoints==points.Length; r.reserveCost=startReserve-c.Physiology.Reserve; r.energyCost=startEnergy-c.Physiology.MetabolicEnergy; r.endpoint=c.Body.position; r.collisions=c.CollisionStops-startCollisions;
                report.routes.Add(r);
                // Arriving passes. On the active upper route, a controlled-descent demand from
                // physiology also passes, even without arrival.
                bool pass=r.arrived||(active&&name.StartsWith("upper")&&c.Physiology.ControlledDescentRequired);
                Check("route_"+name,pass,"waypoints="+r.waypoints+"/"+points.Length+" length="+r.length+" seconds="+r.time+" reserve="+r.reserveCost+" energy="+r.energyCost+" peakWind="+r.peakWind+" collisions="+r.collisions+" endpoint="+r.endpoint);
                yield return Capture("route-"+name);
            }

            /// <summary>
            /// Starts 0.35 units above the perch centre. It expects Approach at once, then up to
            /// 1000 ticks to reach Grounded. It then settles for 60 ticks, walks forward for 100,
            /// rests for 100 and takes off over 70 ticks. Perch 0 also tests a blocked takeoff with
            /// a damaged wing.
            /// </summary>
            public IEnumerator ContactCell(int perch)
            {
                Calm("natural contact "+perch); BodyPerch p=app.Zone.Perches[perch];
                Fixture(p.Center+Vector3.up*.35f,"local airborne start over natural perch "+perch);
                c.Physiology.ResonanceRequested=true; c.RequestLanding(perch);
                Check("approach_"+perch,c.State==BodyLocomotionState.Approach,c.LastPerchAssessment.Reason);
                // Frames here are yielded on every 25th iteration of i. Tick still increments
                // frameTicks, so a later Steps may yield sooner.
                for(int i=0;i<1000&&c.State!=BodyLocomotionState.Grounded;i++) { Tick(Vector3.zero); if(i%25==0){app.PoseCamera(1);yield return null;} }
                Check("natural_landing_"+perch,c.State==BodyLocomotionState.Grounded,"state="+c.State+" contacts="+c.IK.Contacts+" IK="+c.IK.MaxError);
                // Walking, resting and takeoff all assume contact, so the rest of the sequence is
                // skipped if landing failed.
                if(c.State!=BodyLocomotionState.Grounded) yield break;
                yield return Steps(60,Vector3.zero,true);
                int steps=c.IK.Steps; Vector3 start=c.Body.position;
                yield return Steps(100,Vector3.forward,false,true);
                // minimumWalkingContacts is a report-wide minimum, so walks in earlier tests also
                // affect this threshold of 3.
                Check("natural_walk_"+perch,c.State==BodyLocomotionState.Grounded&&c.IK.Steps>steps&&Vector3.Distance(start,c.Body.position)>.04f&&report.minimumWalkingContacts>=3,"moved="+Vector3.Distance(start,c.Body.position)+" steps="+(c.IK.Steps-steps)+" minContacts="+report.minimumWalkingContacts);
                float rest=c.Physiology.Reserve,energy=c.Physiology.MetabolicEnergy;
                yield return Steps(100,Vector3.zero,true);
                // Resting must not lower reserve or raise metabolic energy, and must keep at least
                // 3 feet in contact.
                Check("natural_rest_"+perch,c.Physiology.Reserve>=rest&&c.Physiology.MetabolicEnergy<=energy&&c.IK.Contacts>=3,"before="+rest+" after="+c.Physiology.Reserve+" energyBefore="+energy+" after="+c.Physiology.MetabolicEnergy);
                if(perch==0)
                {
                    // The refusal is expected right away, with no ticks in between. The wing is
                    // set back to 1 after the check so the later takeoff is healthy.
                    int blocked=c.TakeoffsBlocked; c.Physiology.LeftWing=.3f; c.RequestTakeoff();
                    Check("damaged_takeoff_block",c.TakeoffsBlocked>blocked&&c.State==BodyLocomotionState.Grounded,"explicit wing injury .3; state="+c.State); c.Physiology.LeftWing=1;
                }
                yield return Capture("natural-contact-"+perch);
                // Counts Takeoff to Airborne transitions before the request so that only a new
                // takeoff satisfies the check.
                int takes; int takesBefore=c.TransitionCounts.TryGetValue("Takeoff->Airborne",out takes)?takes:0;
                c.RequestTakeoff(); yield return Steps(70,Vector3.zero);
                Check("natural_takeoff_"+perch,c.State==BodyLocomotionState.Airborne&&c.TransitionCounts.TryGetValue("Takeoff->Airborne",out takes)&&takes>takesBefore,"state="+c.State+" pose="+c.Rig.LastPoseWriter);
            }
            public IEnumerator BasicBody()
            {
                float[] axis=new float[3];
                Vector3[] inputs={Vector3.up,Vector3.left,Vector3.forward};
                for(int i=0;i<3;i++)
                {
                    // Wind sampling is off and wind is zeroed so displacement comes only from
                    // input. The displacement is projected on each input axis, and each must
                    // exceed 0.1.
                    Calm("free axis "+i); sampleWind=false; c.Physiology.Wind=Vector3.zero; Vector3 start=c.Body.position;
                    yield return Steps(40,inputs[i]); axis[i]=Vector3.Dot(c.Body.position-start,inputs[i]);
                }
                Check("free_xyz_no_rail",axis.All(x=>x>.1f),"independent displacement="+string.Join(",",axis));
                float[] speeds=new float[3],costs=new float[3],brakes=new float[3];
                for(int i=0;i<3;i++)
                {
                    // Modes 0, 1 and 2 are taken in enum order. The check needs speed, reserve
                    // cost (1 minus reserve) and coasting distance over 25 zero-input ticks to
                    // rise strictly across them.
                    Calm("mode handling "+i); sampleWind=false; c.Physiology.Wind=Vector3.zero; c.Physiology.Mode=(FlightMode)i;
                    yield return Steps(50,Vector3.forward); speeds[i]=c.Velocity.magnitude; costs[i]=1-c.Physiology.Reserve;
                    Vector3 start=c.Body.position; yield return Steps(25,Vector3.zero); brakes[i]=Vector3.Distance(start,c.Body.position);
                }
                Check("three_distinct_modes",speeds[0]<speeds[1]&&speeds[1]<speeds[2]&&costs[0]<costs[1]&&costs[1]<costs[2]&&brakes[0]<brakes[1]&&brakes[1]<brakes[2],"speeds="+string.Join(",",speeds)+" reserveCosts="+string.Join(",",costs)+" braking="+string.Join(",",brakes));
                // Both runs start from Calm with the same input. Reduced motion passes only if
                // position and reserve match within 1e-6 and the periphery opacity is 0.
                Calm("reduced motion baseline"); app.FlightView.ReducedMotion=false; yield return Steps(40,Vector3.up); Vector3 baseline=c.Body.position; float reserve=c.Physiology.Reserve;
                Calm("reduced motion comparison"); app.FlightView.ReducedMotion=true; yield return Steps(40,Vector3.up); app.PoseCamera(1);
                Check("reduced_motion_same_rules",Vector3.Distance(baseline,c.Body.position)<.000001f&&Mathf.Abs(reserve-c.Physiology.Reserve)<.000001f&&app.FlightView.PeripheryOpacity==0,"positionDelta="+Vector3.Distance(baseline,c.Body.position)+" reserveDelta="+Mathf.Abs(reserve-c.Physiology.Reserve));
                app.FlightView.ReducedMotion=false;
                Calm("healthy flight baseline"); sampleWind=false; c.Physiology.Wind=Vector3.zero; yield return Steps(100,Vector3.up); baseline=c.Body.position; reserve=c.Physiology.Reserve;
                // A left wing value of 0.65 against a healthy run. The injured run must end more
                // than 0.005 units away, spend more reserve and show a negative asymmetric drift.
                Calm("injured flight comparison"); sampleWind=false; c.Physiology.Wind=Vector3.zero; c.Physiology.LeftWing=.65f; yield return Steps(100,Vector3.up);
                Check("wing_damage_changes_motion_cost",Vector3.Distance(baseline,c.Body.position)>.005f&&c.Physiology.Reserve<reserve&&c.AppliedAsymmetricDrift<0,"endpointDelta="+Vector3.Distance(baseline,c.Body.position)+" reserveHealthy="+reserve+" injured="+c.Physiology.Reserve+" lateralAcceleration="+c.AppliedAsymmetricDrift);
                sampleWind=true;
            }
            /// <summary>
            /// Inventories every perch from a hover fixture and needs at least 18 accepted. It then
            /// checks that perches 6 and 7 are rejected, aborts an approach when the surface
            /// vanishes, and finally runs ContactCell on perches 0, 1 and 16.
            /// </summary>
            public IEnumerator Perches()
            {
                Calm("perch inventory"); app.World.WaterEnabled=false; int accepted=0; var categories=new HashSet<string>(); string records="";
                for(int i=0;i<app.Zone.Perches.Length;i++)
                {
                    BodyPerch p=app.Zone.Perches[i];
                    // World.Tick(0) refreshes world-driven state without advancing time, so each
                    // assessment sees dry, windless conditions.
                    Fixture(p.Center+Vector3.up*.35f,"inventory "+i); app.World.WaterEnabled=false; c.Physiology.Wind=Vector3.zero; app.World.Tick(0); Physics.SyncTransforms();
                    PerchAssessment a=PerchSensing.Evaluate(c,i); if(a.Accepted){accepted++;categories.Add(p.Category);}
                    records+=i+":"+a.Accepted+"/feet"+a.ReachableFeet+"/"+a.Reason+"; ";
                }
                Check("eighteen_natural_candidates",accepted>=18,"accepted="+accepted+" categories="+categories.Count+" "+records);
                foreach(int i in new[]{6,7})
                {
                    Calm("invalid "+i); Fixture(app.Zone.Perches[i].Center+Vector3.up*.35f,"invalid geometry "+i);
                    int before=c.UnsafePerchRejects; c.RequestLanding(i);
                    Check("invalid_geometry_"+i,c.State==BodyLocomotionState.Airborne&&c.UnsafePerchRejects>before,c.LastPerchAssessment.Reason);
                }
                Calm("midapproach loss"); Fixture(app.Zone.Perches[0].Center+Vector3.up*.35f,"surface loss approach");
                c.RequestLanding(0); yield return Steps(5,Vector3.zero);
                // The perch collider is off for exactly one tick. The abort must be counted, the
                // state must be Airborne, and the movement must stay under 0.022 units, the same
                // bound as a discontinuity.
                int aborts=c.DynamicPerchAborts; Vector3 aborted=c.Body.position; app.Zone.Perches[0].Collider.enabled=false; Physics.SyncTransforms();
                Tick(Vector3.zero); app.Zone.Perches[0].Collider.enabled=true; Physics.SyncTransforms();
                Check("midapproach_abort_no_snap",c.DynamicPerchAborts>aborts&&c.State==BodyLocomotionState.Airborne&&Vector3.Distance(aborted,c.Body.position)<.022f,"delta="+Vector3.Distance(aborted,c.Body.position)+" reason="+c.LastPerchAssessment.Reason);
                foreach(int i in new []{0,1,16}) yield return ContactCell(i);
            }
            public IEnumerator WorldSignals()
            {
                Calm("world mutable sources"); sampleWind=false;
                foreach(BodySensory.Channel channel in new[]{BodySensory.Channel.Water,BodySensory.Channel.Mechanical,BodySensory.Channel.BiologicalBuzz})
                {
                    // Every source is switched on, then the sensor is placed 0.2 units above the
                    // first source on that channel. Afterwards only that channel's world feature
                    // is switched off, and its signal must drop to exactly 0.
                    app.World.Reset(); app.World.WaterEnabled=true; app.World.PumpActive=true; app.World.BiologicalActive=true; app.World.Tick(0);
                    var source=app.Sensory.Sources.First(x=>x.Channel==channel); Fixture(source.Position+Vector3.up*.2f,"world channel sensor "+channel);
                    c.Physiology.ResonanceRequested=true; app.Sensory.Reset(); app.Sensory.Tick(.1f,Vector3.zero,FlightMode.DriftObserve,true); float controlled=Signal(channel);
                    if(channel==BodySensory.Channel.Water) app.World.WaterEnabled=false; else if(channel==BodySensory.Channel.Mechanical) app.World.PumpActive=false; else app.World.BiologicalActive=false;
                    app.World.Tick(0); app.Sensory.Tick(.5f,Vector3.zero,FlightMode.DriftObserve,true); float inactive=Signal(channel);
                    Check("world_signal_"+channel,controlled>.012f&&inactive==0,"active="+controlled+" inactive="+inactive+" controlled real world state, no emitter edits");
                }
                app.World.Reset(); app.World.BiologicalActive=true; app.World.Tick(0);
                // One second of world time must move the biological source by more than 0.01
                // units.
                BodySensory.Emitter moving=app.Sensory.Sources.First(x=>x.Channel==BodySensory.Channel.BiologicalBuzz); Vector3 before=moving.Position; app.World.Tick(1); Vector3 after=moving.Position;
                Check("biological_actor_moves",Vector3.Distance(before,after)>.01f,"displacement="+Vector3.Distance(before,after)+" bounded actor, not Agent Mind");
                Fixture(moving.Position+Vector3.up*.2f,"real biological signal attenuation");
                c.Physiology.ResonanceRequested=true; app.Sensory.Reset(); app.Sensory.Tick(.1f,Vector3.zero,FlightMode.DriftObserve,true);
                float near=Signal(BodySensory.Channel.BiologicalBuzz),nearConfidence=Confidence(BodySensory.Channel.BiologicalBuzz);
                // The sensor is 1.2 units above the source against 0.2 for the near reading. Near
                // must be more than twice far and above 0.012.
                c.Body.position=moving.Position+Vector3.up*1.2f; Physics.SyncTransforms(); app.Sensory.Reset(); app.Sensory.Tick(.1f,Vector3.zero,FlightMode.DriftObserve,true);
                float far=Signal(BodySensory.Channel.BiologicalBuzz);
                Check("signal_attenuation",near>far*2&&near>.012f,"near="+near+" far="+far+" explicit stationary sensor fixtures");
                // The clear reading is taken at 0.35 units, and nearConfidence is replaced with
                // the confidence at this position. A thin 0.25 by 0.02 by 0.25 slab at 0.17 then
                // sits between the source and the sensor.
                c.Body.position=moving.Position+Vector3.up*.35f; Physics.SyncTransforms(); app.Sensory.Reset(); app.Sensory.Tick(.1f,Vector3.zero,FlightMode.DriftObserve,true);
                float clear=Signal(BodySensory.Channel.BiologicalBuzz); nearConfidence=Confidence(BodySensory.Channel.BiologicalBuzz);
                GameObject blocker=GameObject.CreatePrimitive(PrimitiveType.Cube); blocker.name="VERIFIER explicit occlusion fixture"; blocker.layer=DistrictZone.OccluderLayer; blocker.transform.position=moving.Position+Vector3.up*.17f; blocker.transform.localScale=new Vector3(.25f,.02f,.25f); Physics.SyncTransforms();
                app.Sensory.Reset(); app.Sensory.Tick(.1f,Vector3.zero,FlightMode.DriftObserve,true); float blocked=Signal(BodySensory.Channel.BiologicalBuzz),blockedConfidence=Confidence(BodySensory.Channel.BiologicalBuzz);
                // Object.Destroy only takes effect later in the frame, so the collider is disabled
                // first to keep the blocker out of later queries.
                blocker.GetComponent<Collider>().enabled=false; UnityEngine.Object.Destroy(blocker); Physics.SyncTransforms();
                // Occlusion must cut strength below a quarter of the clear reading and confidence
                // below half.
                Check("signal_occlusion_confidence",blocked<clear*.25f&&blockedConfidence<nearConfidence*.5f,"clear="+clear+" blocked="+blocked+" confidence="+nearConfidence+" -> "+blockedConfidence);
                app.Sensory.Reset(); app.Sensory.Tick(.1f,Vector3.zero,FlightMode.DriftObserve,true); BodySensory.Percept percept=app.Sensory.Percepts.FirstOrDefault(x=>x.Channel==BodySensory.Channel.BiologicalBuzz);
                app.Sensory.Tick(.2f,Vector3.zero,FlightMode.DriftObserve,true); BodySensory.Percept later=app.Sensory.Percepts.FirstOrDefault(x=>x.Channel==BodySensory.Channel.BiologicalBuzz);
                // Two readings of a stationary source must differ in direction by more than 0.001,
                // showing noise is applied.
                Check("signal_noise_nonexact_direction",Vector3.Distance(percept.Direction,later.Direction)>.001f,"stationary source angular sample change="+Vector3.Distance(percept.Direction,later.Direction));
                // A FocusDash tick at 0.5 forward speed must lengthen the update interval and
                // shrink the attention range.
                float interval=app.Sensory.UpdateInterval,range=app.Sensory.AttentionRange; app.Sensory.Tick(.5f,Vector3.forward*.5f,FlightMode.FocusDash,true);
                Check("dash_sensory_confidence_tradeoff",app.Sensory.UpdateInterval>interval&&app.Sensory.AttentionRange<range,"interval="+interval+" -> "+app.Sensory.UpdateInterval+" range="+range+" -> "+app.Sensory.AttentionRange);
                // Reflection lists the public fields of Percept, sorted by name. The set must be
                // exactly these four fields.
                string fields=string.Join(",",typeof(BodySensory.Percept).GetFields().Select(x=>x.Name).OrderBy(x=>x));
                Check("percept_schema_no_hidden_truth",fields=="Channel,Confidence,Direction,Strength","fields="+fields);
                // Perch 20 is assessed with the pump on and water off, then with water on. It must
                // be accepted dry and rejected wet.
                app.World.Reset(); app.World.PumpActive=true; app.World.WaterEnabled=false; Fixture(app.Zone.Perches[20].Center+Vector3.up*.35f,"conditional wet surface"); app.World.Tick(0); c.Physiology.Wind=Vector3.zero;
                PerchAssessment dry=PerchSensing.Evaluate(c,20); app.World.WaterEnabled=true; app.World.Tick(0); PerchAssessment wet=PerchSensing.Evaluate(c,20);
                Check("water_changes_physical_perch_condition",dry.Accepted&&!wet.Accepted,"dry="+dry.Reason+" wet="+wet.Reason+" flow="+app.World.WaterFlow);
                sampleWind=true; yield return null;
            }
            /// <summary>
            /// Each point has 1900 ticks, or 38 seconds, to get within 0.09 units. Running out
            /// clears journeyLegReached and ends the leg.
            /// </summary>
            public IEnumerator JourneyLeg(Vector3[] points)
            {
                journeyLegReached=true;
                foreach(Vector3 target in points)
                {
                    int budget=1900;
                    while(Vector3.Distance(c.Body.position,target)>.09f&&budget-->0)
                    {
                        Tick(Vector3.ClampMagnitude((target-c.Body.position)*5,1));
                        if(frameTicks>=25){frameTicks=0;app.PoseCamera(1);yield return null;}
                    }
                    if(budget<=0) { journeyLegReached=false; yield break; }
                }
            }
            public IEnumerator JourneyPerch(int index,bool depart)
            {
                // Switches to DriftObserve and hovers for 25 ticks before requesting the landing.
                c.Physiology.Mode=FlightMode.DriftObserve; yield return Steps(25,Vector3.zero);
                c.RequestLanding(index);
                for(int guard=0;guard<1200&&c.State!=BodyLocomotionState.Grounded;guard++)
                {
                    Tick(Vector3.zero); if(guard%25==0){app.PoseCamera(1);yield return null;}
                }
                Check("journey_landing_"+index,c.State==BodyLocomotionState.Grounded,"continuous state="+c.State+" contacts="+c.IK.Contacts+" reserve="+c.Physiology.Reserve);
                if(c.State!=BodyLocomotionState.Grounded) yield break;
                Vector3 before=c.Body.position; int step=c.IK.Steps;
                yield return Steps(70,Vector3.forward,false,true);
                Check("journey_walk_"+index,c.State==BodyLocomotionState.Grounded&&c.IK.Steps>step&&Vector3.Distance(before,c.Body.position)>.025f,"distance="+Vector3.Distance(before,c.Body.position)+" footSteps="+(c.IK.Steps-step));
                float reserve=c.Physiology.Reserve,energy=c.Physiology.MetabolicEnergy;
                // 550 ticks at 0.02 s make 11 simulated seconds of rest.
                yield return Steps(550,Vector3.zero,true);
                Check("journey_rest_"+index,c.State==BodyLocomotionState.Grounded&&c.Physiology.Reserve>=reserve&&c.Physiology.MetabolicEnergy<=energy,"legitimate11sRest reserve="+reserve+" -> "+c.Physiology.Reserve+" energy="+energy+" -> "+c.Physiology.MetabolicEnergy);
                yield return Capture("journey-perch-"+index);
                if(depart)
                {
                    c.RequestTakeoff();
                    // Takeoff gets up to 150 ticks. Frames are yielded on guard, not frameTicks.
                    for(int guard=0;guard<150&&c.State!=BodyLocomotionState.Airborne;guard++) { Tick(Vector3.zero); if(guard%25==0) yield return null; }
                    Check("journey_depart_"+index,c.State==BodyLocomotionState.Airborne,"state="+c.State+" reserve="+c.Physiology.Reserve);
                }
            }
            /// <summary>
            /// Calm runs only once here. The check needs the reset count unchanged and at least 3
            /// new landings, which are perch 0, perch 5 and the return to perch 0.
            /// </summary>
            public IEnumerator ContinuousJourney()
            {
                Calm("ONE CONTINUOUS PLAYER JOURNEY - only initial reset");
                int resets=c.Resets,landings=c.Landings,ticks=report.ticks;
                yield return JourneyPerch(0,true);
                if(c.State!=BodyLocomotionState.Airborne) { Check("continuous_journey",false,"anchor departure failed"); yield break; }
                c.Physiology.Mode=FlightMode.FocusDash;
                yield return Steps(20,Vector3.up);
                c.Physiology.Mode=FlightMode.Cruise;
                // The first point of the upper route is skipped.
                yield return JourneyLeg(app.Zone.UpperRoute.Skip(1).ToArray());
                bool upperArrived=journeyLegReached;
                Check("journey_upper_destination",upperArrived,"endpoint="+c.Body.position+" reserve="+c.Physiology.Reserve);
                if(!upperArrived) { Check("continuous_journey",false,"upper traversal failed without reset/heal"); yield break; }
                yield return JourneyPerch(5,false);
                if(c.State!=BodyLocomotionState.Grounded) { Check("continuous_journey",false,"destination contact failed"); yield break; }
                // Signal reads percepts from the last sensory update. The water signal must rise
                // by more than 0.01 after 25 grounded ticks with the pump and water on.
                float beforeSignal=Signal(BodySensory.Channel.Water);
                app.World.PumpActive=true; app.World.WaterEnabled=true;
                yield return Steps(25,Vector3.zero,true); float afterSignal=Signal(BodySensory.Channel.Water);
                Check("journey_world_signal_change",afterSignal>beforeSignal+.01f,"same live body water signal="+beforeSignal+" -> "+afterSignal+" actual pump enabled at destination");
                // Wind is sampled at two fixed heights, and the upper reading must be more than
                // twice the lower one.
                float upperWind=app.World.SampleWind(new Vector3(0,2.05f,.2f)).magnitude,lowerWind=app.World.SampleWind(new Vector3(0,.48f,.2f)).magnitude;
                c.RequestTakeoff(); for(int guard=0;guard<150&&c.State!=BodyLocomotionState.Airborne;guard++) { Tick(Vector3.zero); if(guard%25==0) yield return null; }
                c.Physiology.Mode=FlightMode.Cruise;
                float returnReserve=c.Physiology.Reserve;
                // Enumerable.Reverse yields a new sequence and leaves the array as it is, so the
                // later Route("lower") still gets the original order.
                yield return JourneyLeg(app.Zone.LowerRoute.Reverse().Skip(1).ToArray());
                bool lowerArrived=journeyLegReached;
                Check("journey_lower_return",lowerArrived&&upperWind>lowerWind*2,"return endpoint="+c.Body.position+" spentReserve="+(returnReserve-c.Physiology.Reserve)+" active upper/lowerWind="+upperWind+"/"+lowerWind);
                if(lowerArrived) yield return JourneyPerch(0,false);
                bool pass=upperArrived&&lowerArrived&&c.State==BodyLocomotionState.Grounded&&c.Landings-landings>=3&&c.Resets==resets;
                Check("continuous_journey",pass,"ticks="+(report.ticks-ticks)+" simulatedSeconds="+((report.ticks-ticks)*.02f)+" newLandings="+(c.Landings-landings)+" hiddenResets="+(c.Resets-resets)+" finalReserve="+c.Physiology.Reserve+" finalEnergy="+c.Physiology.MetabolicEnergy);
            }
            /// <summary>
            /// Order matters because state carries over. The reset count is captured after the soak
            /// and compared across the two Route runs.
            /// </summary>
            public IEnumerator Suite()
            {
                yield return Perches(); yield return ContinuousJourney(); yield return app.LiveWorldSoak(6);
                int resets=c.Resets;
                yield return Route("upper",app.Zone.UpperRoute,true); yield return Route("lower",app.Zone.LowerRoute,false);
                Check("persistent_route_no_hidden_reset",c.Resets==resets,"resets="+c.Resets);
                yield return BasicBody(); yield return WorldSignals();
            }
            public void Finish()
            {
                report.landings=c.Landings; report.failedLandings=c.FailedLandings;
                report.aborts=c.Aborts; report.collisionStops=c.CollisionStops;
                report.localReroutes=c.ObstacleReroutes; report.takeoffsBlocked=c.TakeoffsBlocked;
                report.controllerTransitions.AddRange(c.TransitionLog);
                // The verdict is FAIL if any check failed and PARTIAL otherwise. This code never
                // sets PASS.
                bool fail=report.tests.Any(t=>t.status=="FAIL");
                report.verdict=fail?"FAIL":"PARTIAL";
                string json=JsonUtility.ToJson(report,true);
                File.WriteAllText(Path.Combine(app.Output,"body-verifier.json"),json);
                File.WriteAllText(Path.Combine(app.Output,"body-verifier.txt"),"VERDICT "+report.verdict+"\n"+string.Join("\n",report.tests.Select(t=>t.status+" "+t.name+" "+t.detail))+"\n"+string.Join("\n",report.transitions));
                // The controller reset and the cleared Verifying flag come after both files are
                // written.
                Debug.Log("BODY_VERIFY_COMPLETE "+report.verdict+" "+app.Output); Reset("verifier completed; valid manual airborne state"); app.Verifying=false;
            }
        }
    }
}
