/*
 * Runs one CharacterController actor through discrete actions and reports each result once. The
 * actions are walking or running along a route, jumping, stepping or climbing onto a ledge,
 * changing posture, and sitting or reading at a scene target. Begin checks a request and sets up
 * the shared state: request, handle, State, timers and the start and end poses. Update then moves
 * that state forward each frame, TickMotion moves the capsule under gravity, and Finish clears the
 * request before raising Completed, so only one action runs at a time. TrackSafety records
 * supported positions, and Recover and ResetAt use them to move the actor back. Update and
 * LateUpdate do nothing until a rig and a capsule are assigned, which Bind does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.Video;
using UnityEngine.Playables;
using UnityEngine.Audio;
using TMPro;

namespace CalmeTra.Actions
{
    /// <summary>
    /// The high execution order runs this component's Update and LateUpdate after components with
    /// the default order of zero, so anything those set earlier in the frame is already visible
    /// here.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public class NovaActorExecutor : MonoBehaviour
    {
        public string actorId;
        public NovaActorProfile profile = new NovaActorProfile();
        public bool externalLocomotion;
        /// <summary>
        /// Layer mask shared by every ground probe, overlap test and climb raycast below.
        /// </summary>
        public int worldMask = 256;
        public bool autoRecovery = true;
        public NovaActorRig rig;
        public CharacterController capsule;
        /// <summary>
        /// Called by LateUpdate with ActualSpeed and the frame time, but only while
        /// externalLocomotion is set and the actor is approaching.
        /// </summary>
        public Action<float, float> ExternalAnimationSampler;
        /// <summary>
        /// Jump copies the last grounded input (lastDirection, lastSpeed) into airDirection and
        /// airSpeed, so airborne ticks keep that momentum whatever input arrives later.
        /// </summary>
        Vector3 airDirection, lastDirection;
        float airSpeed, lastSpeed;
        /// <summary>
        /// routePosture is the posture restored on arrival after an approach; priorPosture is the
        /// state before the last posture change, which VisualState shows while the blend runs.
        /// </summary>
        NovaBodyState routePosture = NovaBodyState.Walking;
        NovaBodyState priorPosture = NovaBodyState.Walking;
        const float postureDuration = 0.55f;
        /// <summary>
        /// Starts above postureDuration so PostureChanging is false until the first TryPosture
        /// resets it to zero.
        /// </summary>
        float postureTimer = 1f;
        /// <summary>
        /// timer over transitionSeconds gives Phase for climbing, sitting and rising. stableTime,
        /// unsafeTime and stuckTime feed TrackSafety, and holdTime counts seated time against
        /// request.duration.
        /// </summary>
        float vertical, timer = 0f, transitionSeconds = 1f, stableTime, unsafeTime, stuckTime, holdTime;
        /// <summary>
        /// Interpolation endpoints shared by the climb, sit and rise transitions; each of them
        /// overwrites these before starting.
        /// </summary>
        Vector3 start, end, climbForward, climbEdge;
        Quaternion startRotation, endRotation;
        NovaActionRequest request;
        NovaActionHandle handle;
        /// <summary>
        /// cancelPending defers a cancel until an atomic transition ends, which then reports
        /// Cancelled with cancelReason instead of Success.
        /// </summary>
        bool reading, cancelPending;
        string cancelReason;
        int routeIndex;
        /// <summary>
        /// routeStall counts seconds spent without moving more than about 0.12 m (square root of
        /// 0.015) from previousRoute.
        /// </summary>
        float routeStall;
        Vector3 previousRoute;
        /// <summary>
        /// Holds up to 48 recent anchor points, spaced more than 0.4 m apart; the oldest is dropped
        /// first.
        /// </summary>
        readonly Queue<Vector3> safeHistory = new Queue<Vector3>();
        public NovaBodyState State { get; private set; } = NovaBodyState.Walking;
        public NovaActionStatus Status { get; private set; } = NovaActionStatus.Success;
        public NovaActionTarget Target { get; private set; }
        public Vector3 LastSafe { get; private set; }
        public int RecoveryCount { get; private set; }
        public string LastReason { get; private set; } = "";
        public float ActualSpeed { get; private set; }
        public float AirTime { get; private set; }
        /// <summary>
        /// Example: timer 1.125 with transitionSeconds 2.25 gives 0.5; the 0.01 floor keeps the
        /// division finite.
        /// </summary>
        public float Phase => Mathf.Clamp01(timer / Mathf.Max(0.01f, transitionSeconds));
        /// <summary>
        /// True if the controller reports contact, or if a walkable surface lies within 0.24 m
        /// below; a disabled capsule is never grounded.
        /// </summary>
        public bool Grounded => capsule.enabled && (capsule.isGrounded || Ground(transform.position, 0.24f, out _));
        /// <summary>
        /// Raised from Finish, or directly from Begin when CanExecute rejects a request.
        /// </summary>
        public event Action<NovaActionResult> Completed;
        /// <summary>
        /// Replaces the profile only when one is given, rebuilds the rig, sizes the capsule from
        /// the profile and takes the current position as the first safe point.
        /// </summary>
        public void Bind(string id, CharacterController controller, Transform model, bool external,
                         NovaActorProfile actorProfile = null)
        {
            actorId = id; capsule = controller; externalLocomotion = external;
            if (actorProfile != null) profile = actorProfile;
            rig = new NovaActorRig(transform, model, external);
            // Ground reads slopeLimit, so the raycast acceptance angle always matches the
            // controller's walkable slope.
            capsule.radius = profile.radius; capsule.skinWidth = .025f; capsule.slopeLimit = 48;
            SetCapsule(profile.standingHeight);
            capsule.stepOffset = profile.stepHeight;
            LastSafe = transform.position;
            State = NovaBodyState.Walking;
        }
        /// <summary>
        /// The ray starts 0.12 above p and is lengthened by 0.12, so it reaches exactly length
        /// below p. A hit counts only if normal.y is at least cos(slopeLimit): with 48 degrees that
        /// is about 0.669, so a 50 degree face is rejected.
        /// </summary>
        bool Ground(Vector3 p, float length, out RaycastHit hit)
        {
            return Physics.Raycast(p + Vector3.up * .12f, Vector3.down, out hit, length + .12f,
                                   worldMask, QueryTriggerInteraction.Ignore) &&
                   hit.normal.y >= Mathf.Cos(capsule.slopeLimit * Mathf.Deg2Rad);
        }
        /// <summary>
        /// The radius is capped at 0.49 of the height so short capsules keep valid end spheres; for
        /// example, radius 0.3 at height 0.5 becomes 0.245. The capsule is raised 0.06 and narrowed
        /// by 0.02 so that merely touching the floor or a wall is not a block.
        /// </summary>
        public bool CapsuleClear(Vector3 p, float height, Collider allow = null)
        {
            // Include virtual support/platform collision, but ignore the actor's
            // own rig colliders and the explicitly allowed collider.
            float radius = Mathf.Min(profile.radius, height * .49f);
            var bottom = p + Vector3.up * (radius + .06f);
            var top = p + Vector3.up * (height - radius + .06f);
            foreach (var hit in Physics.OverlapCapsule(bottom, top, radius - .02f,
                                                       worldMask | (1 << 9), QueryTriggerInteraction.Ignore))
                if (hit != allow && !hit.transform.IsChildOf(transform)) return false;
            return true;
        }
        /// <summary>
        /// Passing a non-zero bottom lifts the whole capsule, which is how the seated pose lifts it
        /// above the floor. The step offset is clamped to 45% of the height; for example, height
        /// 0.6 allows at most 0.27.
        /// </summary>
        void SetCapsule(float height, float bottom = 0)
        {
            capsule.height = height; capsule.center = new Vector3(0, bottom + height * .5f + .01f, 0);
            capsule.stepOffset = Mathf.Min(profile.stepHeight, height * .45f);
        }
        /// <summary>
        /// Checks headroom at the current spot and, for crawling, the longer crawl box. On success
        /// it records priorPosture and restarts postureTimer, which makes PostureChanging true for
        /// 0.55 s, and sets vertical to -2 to press the capsule down. On failure nothing changes.
        /// </summary>
        bool TryPosture(NovaBodyState next, out string reason)
        {
            float height = next == NovaBodyState.Crawling ? profile.crawlHeight
                         : next == NovaBodyState.Crouched ? profile.crouchHeight : profile.standingHeight;
            if (!CapsuleClear(transform.position, height)) { reason = "Not enough headroom"; return false; }
            if (next == NovaBodyState.Crawling && !CrawlClear(transform.position))
            { reason = "Not enough full-body crawl space"; return false; }
            priorPosture = State; postureTimer = 0; SetCapsule(height); State = next; vertical = -2; reason = "";
            return true;
        }
        /// <summary>
        /// A box as wide as the radius and as tall as the crawl height, reaching 0.9 times scale
        /// each way along the actor's facing and shifted 0.08 times scale forward; TickMotion
        /// sweeps the same box while crawling.
        /// </summary>
        bool CrawlClear(Vector3 p)
        {
            float s = profile.Scale;
            var center = p + transform.forward * .08f * s + Vector3.up * (profile.crawlHeight * .5f + .05f);
            var half = new Vector3(profile.radius, profile.crawlHeight * .5f - .04f, .9f * s);
            return !Physics.CheckBox(center, half, transform.rotation, worldMask, QueryTriggerInteraction.Ignore);
        }
        /// <summary>
        /// Any string other than crawl or crouch means standing; it is refused while any action or
        /// blend is running.
        /// </summary>
        public bool SetPosture(string posture, out string reason)
        {
            if (IsBusy) { reason = "Finish or cancel the current action"; return false; }
            var next = posture == "crawl" ? NovaBodyState.Crawling
                     : posture == "crouch" ? NovaBodyState.Crouched : NovaBodyState.Walking;
            return TryPosture(next, out reason);
        }
        /// <summary>
        /// Any active request is finished as Cancelled first, so its Completed still fires. The
        /// controller is disabled around the teleport because an enabled CharacterController would
        /// override a direct position change. Setting postureTimer to the full duration skips the
        /// posture blend.
        /// </summary>
        public void ResetAt(Vector3 p)
        {
            if (request != null) Finish(NovaActionStatus.Cancelled, "Host relocation");
            Target?.Release(actorId); Target = null; reading = false; cancelPending = false;
            State = NovaBodyState.Walking; SetCapsule(profile.standingHeight); postureTimer = postureDuration;
            capsule.enabled = false; transform.position = p; capsule.enabled = true;
            vertical = 0; timer = unsafeTime = stuckTime = 0; LastSafe = p; safeHistory.Clear();
            rig?.ResetContacts();
            rig?.SampleBase(0, 0);
        }
        /// <summary>
        /// targetId is not checked here; Begin checks target anchors for sit and read-ground.
        /// </summary>
        public bool CanExecute(string action, string targetId, out string reason)
        {
            reason = "";
            if (rig == null || !rig.Ready) { reason = "Actor rig is not calibrated"; return false; }
            if (request != null || IsBusy) { reason = "Actor is busy"; return false; }
            switch (action)
            {
                case "walk": case "run": case "stand": case "jump": case "crouch": case "crawl":
                case "step": case "climb": case "sit": case "stand-up": case "read-ground": case "cancel":
                    return true;
                default: reason = "Unsupported action"; return false;
            }
        }
        public NovaActionHandle Begin(NovaActionRequest r)
        {
            // Each handle gets a new 32-digit hex id, which Cancel must match later.
            var h = new NovaActionHandle { requestId = Guid.NewGuid().ToString("N"), status = NovaActionStatus.Running };
            // A binding mismatch returns a failed handle without raising Completed.
            if (r == null || r.actorId != actorId)
            { h.status = NovaActionStatus.Failure; h.reason = "Actor binding mismatch"; return h; }
            // Stand-up while seated starts the rise and returns the seated request's existing
            // handle, so the rise finishes that earlier request.
            if (r.actionId == "stand-up" && (State == NovaBodyState.Sitting || State == NovaBodyState.Reading))
            { StartRise(); return handle ?? h; }
            if (!CanExecute(r.actionId, r.targetId, out string reason))
            { h.status = NovaActionStatus.Failure; h.reason = reason; Completed?.Invoke(Result(r, h)); return h; }
            // Request and handle are stored before the switch so any Finish in the branches below
            // reports through this handle.
            request = r; handle = h; Status = NovaActionStatus.Running; cancelPending = false; timer = 0;
            switch (r.actionId)
            {
                case "walk": case "run":
                    // The current posture is kept so that walking while crouched or crawling ends
                    // in the same posture; Update drives the Approaching state.
                    routePosture = State; routeIndex = 0; routeStall = 0;
                    previousRoute = transform.position;
                    State = NovaBodyState.Approaching; break;
                // A jump is finished later by TickMotion when it detects the landing.
                case "jump": if (!Jump(out reason)) Finish(NovaActionStatus.Failure, reason); break;
                case "climb": case "step":
                    if (!BeginClimb(out reason)) Finish(NovaActionStatus.Failure, reason);
                    break;
                case "crouch": case "crawl": case "stand":
                    // Posture actions are finished by Update once PostureChanging turns false.
                    if (!TryPosture(r.actionId == "crawl" ? NovaBodyState.Crawling :
                                    r.actionId == "crouch" ? NovaBodyState.Crouched : NovaBodyState.Walking, out reason))
                        Finish(NovaActionStatus.Failure, reason);
                    break;
                case "sit": case "read-ground":
                    // Searches every NovaActionTarget in the scene and takes the first one whose
                    // id matches.
                    Target = UnityEngine.Object.FindObjectsByType<NovaActionTarget>(FindObjectsSortMode.None)
                               .FirstOrDefault(t => t.targetId == r.targetId);
                    if (!Target || !Target.approach || !Target.seatPelvis)
                    { Finish(NovaActionStatus.Failure, "Missing target anchors"); break; }
                    if (!Target.Reserve(actorId)) { Finish(NovaActionStatus.Failure, "Target reserved by another actor"); break; }
                    // The reservation just taken is released before failing, so the target stays
                    // free for other actors.
                    if (!CapsuleClear(Target.approach.position, profile.standingHeight))
                    { Target.Release(actorId); Target = null; Finish(NovaActionStatus.Failure, "Approach is blocked"); break; }
                    reading = r.actionId == "read-ground"; routePosture = NovaBodyState.Walking; State = NovaBodyState.Approaching;
                    routeIndex = 0; routeStall = 0; previousRoute = transform.position;
                    break;
                default: Finish(NovaActionStatus.Failure, "Unsupported state transition"); break;
            }
            // An action can complete synchronously; the returned handle then
            // already carries its final status.
            return h;
        }
        NovaActionResult Result(NovaActionRequest r, NovaActionHandle h) => new NovaActionResult
        {
            requestId = h.requestId, actorId = actorId, actionId = r.actionId, targetId = r.targetId,
            episodeId = r.episodeId, status = h.status, reason = h.reason
        };
        /// <summary>
        /// Request and handle are cleared before Completed is invoked, so a handler can call Begin
        /// again at once; Status and LastReason keep the final outcome.
        /// </summary>
        void Finish(NovaActionStatus status, string reason)
        {
            Status = status; LastReason = reason; if (handle != null) { handle.status = status; handle.reason = reason; }
            var r = request; var h = handle; request = null; handle = null;
            if (r != null && h != null) Completed?.Invoke(Result(r, h));
        }
        public bool Cancel(string requestId, string reason)
        {
            // Only the currently running request can be cancelled; other ids return false.
            if (request == null || handle == null || handle.requestId != requestId) return false;
            cancelPending = true; cancelReason = reason;
            // Seated states start the rise, and the rise reports Cancelled when it completes.
            if (State == NovaBodyState.Sitting || State == NovaBodyState.Reading) { StartRise(); return true; }
            if (PostureChanging || State == NovaBodyState.Climbing || State == NovaBodyState.Airborne ||
                State == NovaBodyState.Rising) return true;   // Atomic action completes first.
            // Remaining states, such as approaching, stop at once and release any reserved target.
            Target?.Release(actorId); Target = null; State = NovaBodyState.Walking;
            Finish(NovaActionStatus.Cancelled, reason); return true;
        }
        /// <summary>
        /// Needs a grounded, standing, idle actor and clear headroom 0.16 above. Takeoff speed is
        /// sqrt(2 * 18 * jumpHeight), using the same gravity of 18 as TickMotion; for example,
        /// jumpHeight 0.5 gives about 4.24 m/s and a 0.5 m apex.
        /// </summary>
        public bool Jump(out string reason)
        {
            if (IsBusy || State == NovaBodyState.Crawling || State == NovaBodyState.Crouched || !Grounded)
            { reason = "Jump requires a standing supported actor"; return false; }
            if (!CapsuleClear(transform.position + Vector3.up * .16f, profile.standingHeight))
            { reason = "No jump headroom"; return false; }
            airDirection = lastDirection; airSpeed = lastSpeed;
            State = NovaBodyState.Airborne; AirTime = 0;
            vertical = Mathf.Sqrt(2 * 18 * profile.jumpHeight); reason = ""; return true;
        }
        /// <summary>
        /// Casts forward at three heights (0.5, 1 and 1.6 times scale), up to 1.05 times scale, for
        /// a near-vertical face. It then casts down just past that face from above the reachable
        /// height and requires a flat top (normal.y at least 0.78). It also checks that the rise is
        /// in range and that the landing is free and deep enough.
        /// </summary>
        public bool DetectClimb(out Vector3 edge, out Vector3 landing, out string reason)
        {
            edge = landing = Vector3.zero;
            var f = transform.forward;
            RaycastHit wall = default; bool hasWall = false;
            foreach (float y in new[] { .5f, 1, 1.6f })
                if (Physics.Raycast(transform.position + Vector3.up * y * profile.Scale, f,
                    out wall, 1.05f * profile.Scale, worldMask, QueryTriggerInteraction.Ignore) && Mathf.Abs(wall.normal.y) < .5f)
                { hasWall = true; break; }
            if (!hasWall) { reason = "No reachable ledge in front"; return false; }
            var above = wall.point + f * (profile.radius + .3f) + Vector3.up * (profile.climbHeight + .15f);
            // This replaces the height of the line above, so the downward probe starts relative to
            // the feet rather than the wall hit.
            above.y = transform.position.y + profile.climbHeight + .2f;
            if (!Physics.Raycast(above, Vector3.down, out var surface, profile.climbHeight + .4f, worldMask) ||
                surface.normal.y < .78f) { reason = "No stable upper surface"; return false; }
            float rise = surface.point.y - transform.position.y;
            // Example: stepHeight 0.4 and climbHeight 1.2 accept rises from 0.34 to 1.2.
            if (rise < profile.stepHeight * .85f || rise > profile.climbHeight)
            { reason = "Ledge outside reach"; return false; }
            landing = surface.point + Vector3.up * .035f;
            if (!CapsuleClear(landing, profile.standingHeight))
            { reason = "Upper landing is occupied or too low"; return false; }
            // A second ray, 0.25 further forward, makes sure the top is deep enough to stand on
            // rather than a thin lip.
            if (!Physics.Raycast(landing + f * .25f + Vector3.up * .2f, Vector3.down, .4f, worldMask))
            { reason = "Upper landing too shallow"; return false; }
            // The edge keeps the wall contact's horizontal position at the top surface's height;
            // Update uses it as the point to pull up over.
            edge = wall.point; edge.y = surface.point.y; reason = ""; return true;
        }
        public bool BeginClimb(out string reason)
        {
            if (IsBusy || State == NovaBodyState.Crawling)
            { reason = "Cannot climb in the current state"; return false; }
            if (!DetectClimb(out climbEdge, out end, out reason)) return false;
            // Both the measured ledge contact and final landing are validated
            // before leaving the ground.
            start = transform.position; climbForward = transform.forward; startRotation = transform.rotation;
            // A climb always lasts 2.25 s whatever the rise; Update moves it forward by Phase.
            transitionSeconds = 2.25f;
            timer = 0; State = NovaBodyState.Climbing; vertical = 0; return true;
        }
        /// <summary>
        /// Skipped while busy, except in the air, so transitions own the capsule. dt is clamped to
        /// 0.05 to keep long frames from tunnelling.
        /// </summary>
        public void TickMotion(Vector3 direction, float speed, float dt)
        {
            if (!capsule || !capsule.enabled || (IsBusy && State != NovaBodyState.Airborne)) return;
            dt = Mathf.Min(dt, .05f);
            if (State != NovaBodyState.Airborne)
            {
                lastDirection = direction; lastSpeed = speed;
            }
            var before = transform.position;
            // Holding vertical at -2 while grounded stops gravity from building up speed across
            // frames.
            if (Grounded && vertical < 0) vertical = -2;
            if (State == NovaBodyState.Airborne)
            {
                AirTime += dt;
                // The 0.16 s minimum air time stops the takeoff frame, still touching the ground,
                // from counting as a landing.
                if (AirTime > .16f && capsule.isGrounded && vertical < 0)
                {
                    State = NovaBodyState.Walking;
                    if (request != null) Finish(cancelPending ? NovaActionStatus.Cancelled : NovaActionStatus.Success,
                                                cancelPending ? cancelReason : "");
                }
            }
            vertical -= 18 * dt;
            // Example: crouched at a requested 1.4 m/s moves at 0.65; crawling is capped at 0.35.
            float cap = State == NovaBodyState.Crouched ? .65f : State == NovaBodyState.Crawling ? .35f : speed;
            var translation = Vector3.ClampMagnitude(direction, 1) * Mathf.Min(speed, cap) * dt;
            if (State == NovaBodyState.Crawling)
            {
                float s = profile.Scale;
                var origin = before + transform.forward * .08f * s + Vector3.up * (profile.crawlHeight * .5f + .05f);
                var half = new Vector3(profile.radius, profile.crawlHeight * .5f - .04f, .9f * s);
                // Any hit along the crawl sweep cancels the whole horizontal step instead of
                // sliding along the obstacle.
                if (translation.sqrMagnitude > 0 && Physics.BoxCast(origin, half, translation.normalized,
                        out _, transform.rotation, translation.magnitude + .02f, worldMask))
                    translation = Vector3.zero;
            }
            capsule.Move(translation + Vector3.up * vertical * dt);
            // Measures only horizontal displacement, so falling or step-ups do not count toward
            // the animation speed.
            ActualSpeed = Vector3.ProjectOnPlane(transform.position - before, Vector3.up).magnitude / Mathf.Max(.001f, dt);
            // Input counts as moving when its length exceeds about 0.22.
            TrackSafety(dt, direction.sqrMagnitude > .05f, before);
        }
        void TrackSafety(float dt, bool moving, Vector3 before)
        {
            // A point only becomes a recovery anchor once both the toe and the
            // heel side of the footprint rest on real support.
            bool valid = Ground(transform.position, .22f, out _) &&
                         CapsuleClear(transform.position, capsule.height) &&
                         (transform.position.z <= 94 ||
                          transform.position.y >= .5f);
            if (valid)
            {
                stableTime += dt; unsafeTime = 0;
                // Anchors are taken only after 0.4 s of continuous valid support.
                bool deepSupport = stableTime > .4f &&
                    Physics.Raycast(transform.position + transform.forward * .28f + Vector3.up * .15f,
                                    Vector3.down, .45f, worldMask) &&
                    Physics.Raycast(transform.position - transform.forward * .28f + Vector3.up * .15f,
                                    Vector3.down, .45f, worldMask);
                if (deepSupport)
                {
                    LastSafe = transform.position;
                    if (safeHistory.Count == 0 || (safeHistory.Last() - LastSafe).sqrMagnitude > .16f)
                    { safeHistory.Enqueue(LastSafe); if (safeHistory.Count > 48) safeHistory.Dequeue(); }
                }
            }
            else { stableTime = 0; unsafeTime += dt; }
            // Counts as stuck when moving input shifts the actor less than about 3 mm (square root
            // of 0.00001).
            if (moving && (transform.position - before).sqrMagnitude < .00001f) stuckTime += dt; else stuckTime = 0;
            if (!autoRecovery) return;
            // Three triggers: being beyond z 94 and below 0.6 for 2 s, falling 3 m under the last
            // safe height for 0.9 s, or being overlapped, unsupported for 2 s and stuck for 1.2 s.
            bool edge = transform.position.z > 94 && transform.position.y < .6f;
            bool fellPastSafe = transform.position.y < LastSafe.y - 3;
            bool embedded = !CapsuleClear(transform.position, capsule.height) && unsafeTime > 2 && stuckTime > 1.2f;
            // Ballistic landing decides success on the tick where the capsule
            // becomes grounded, so no recovery is attempted while airborne.
            if (State != NovaBodyState.Airborne && ((edge && unsafeTime > 2) || (fellPastSafe && unsafeTime > .9f) || embedded))
                Recover("Lost safe support / embedded capsule");
        }
        /// <summary>
        /// Tries the newest anchors first and ends with LastSafe; each candidate needs ground
        /// within 0.4 and room to stand. ResetAt cancels any running request, and if no candidate
        /// passes, the actor stays put.
        /// </summary>
        public bool Recover(string reason)
        {
            foreach (var cand in safeHistory.Reverse().Concat(new[] { LastSafe }))
                if (Ground(cand, .4f, out _) && CapsuleClear(cand, profile.standingHeight))
                { ResetAt(cand); RecoveryCount++; LastReason = reason; return true; }
            LastReason = "No validated recovery point"; return false;
        }
        /// <summary>
        /// The states are handled in a fixed order: posture-action completion, climb, approach,
        /// seat and rise transitions, then idle motion. Each branch returns early, so only one of
        /// them moves the capsule per frame.
        /// </summary>
        void Update()
        {
            if (!capsule || rig == null || !capsule.enabled) return;
            float dt = Mathf.Min(Time.deltaTime, .05f);
            postureTimer = Mathf.Min(postureDuration, postureTimer + dt);
            // The stand, crouch and crawl actions are finished here once the 0.55 s blend ends.
            if (!PostureChanging && request != null &&
                (request.actionId == "stand" || request.actionId == "crouch" || request.actionId == "crawl"))
                Finish(cancelPending ? NovaActionStatus.Cancelled : NovaActionStatus.Success,
                       cancelPending ? cancelReason : "");
            if (State == NovaBodyState.Climbing)
            {
                // Phase 0 to 0.14 slides over to just behind the edge; 0.14 to 0.65 lifts to the
                // landing height; 0.67 to 0.94 advances onto the landing. Over 2.25 s the lift
                // runs from about 0.32 s to 1.46 s.
                timer += dt; float phase = Phase;
                var p = start;
                float lift = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.14f, .65f, phase));
                p.y = Mathf.Lerp(start.y, end.y + .005f, lift);
                float advance = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.67f, .94f, phase));
                var over = climbEdge - climbForward * (profile.radius + .04f);
                float settle = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0, .14f, phase));
                p.x = Mathf.Lerp(Mathf.Lerp(start.x, over.x, settle), end.x, advance);
                p.z = Mathf.Lerp(Mathf.Lerp(start.z, over.z, settle), end.z, advance);
                // Moving through the controller keeps collisions active, so an obstacle can cut
                // the climb short, which the end check then treats as a failure.
                capsule.Move(p - transform.position);
                if (phase >= 1)
                {
                    // Touch the measured physical landing flush without passing through it.
                    capsule.Move(Vector3.down * .08f);
                    // Success needs the actor within 0.15 of the measured landing and grounded
                    // after the 0.08 press.
                    if (Vector3.Distance(transform.position, end) < .15f && Grounded) {
                        State = NovaBodyState.Walking;
                        vertical = -2;
                        Finish(cancelPending ? NovaActionStatus.Cancelled : NovaActionStatus.Success, cancelPending ? cancelReason : "");
                    }
                    else { State = NovaBodyState.Walking; Finish(NovaActionStatus.Failure, "Climb collision blocked landing"); }
                }
                return;
            }
            if (State == NovaBodyState.Approaching)
            {
                // The target's approach point comes first; otherwise the current route waypoint,
                // clamped to the last one; otherwise the request's single destination.
                var destination = Target ? Target.approach.position :
                    request.route != null && request.route.Length > 0
                        ? request.route[Mathf.Min(routeIndex, request.route.Length - 1)]
                        : request.destination;
                var target = destination - transform.position; target.y = 0;
                // Arrival uses a 0.12 horizontal radius.
                if (target.magnitude < .12f)
                {
                    // Waypoints are intentionally inexact sampled guidance. The
                    // action destination, never an individual vertex distance,
                    // decides success.
                    if (!Target && request.route != null && routeIndex + 1 < request.route.Length)
                    { routeIndex++; return; }
                    if (Target) { if (!StartSit(out string reason)) { Target.Release(actorId); Target = null; State = NovaBodyState.Walking; Finish(NovaActionStatus.Failure, reason); } }
                    else { State = routePosture; Finish(NovaActionStatus.Success, ""); }
                    return;
                }
                // A blend factor of 1 - exp(-12 dt) turns at the same rate whatever the frame
                // rate; at dt 0.016 it covers about 17% of the remaining angle.
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(target),
                                                      1 - Mathf.Exp(-12 * dt));
                float requested = request.actionId == "run" ? profile.runSpeed : profile.walkSpeed;
                // Arrival/route posture is intentionally separate from the brief
                // travel/run animation used while approaching.
                State = routePosture;
                // The speed is limited to remaining distance over dt so one step cannot overshoot;
                // for example, 0.05 m left at dt 0.05 allows 1 m/s.
                TickMotion(target.normalized, Mathf.Min(requested, target.magnitude / dt), dt);
                if (request == null) return;   // a recovery during the step relocated the actor and ended the action
                State = NovaBodyState.Approaching;
                if ((transform.position - previousRoute).sqrMagnitude > .015f) { routeStall = 0; previousRoute = transform.position; }
                else routeStall += dt;
                // After 2.5 s without progress the action fails, naming the colliders inside a
                // slightly widened capsule.
                if (routeStall > 2.5f)
                {
                    var detail = string.Join("|", UnityEngine.Physics.OverlapCapsule(transform.position + Vector3.up * .28f,
                                   transform.position + Vector3.up * (capsule.height - .25f), profile.radius + .12f, worldMask)
                                   .Select(c => c.name).Distinct());
                    Target?.Release(actorId); Target = null;
                    State = NovaBodyState.Walking; Finish(NovaActionStatus.Failure, "Route blocked: " + detail);
                }
                return;
            }
            // Handles rising, or a sit or read pose still easing into place.
            if (State == NovaBodyState.Rising || ((State == NovaBodyState.Sitting || State == NovaBodyState.Reading) && timer < transitionSeconds))
            {
                timer += dt; float phase = Phase;
                float eased = Mathf.SmoothStep(0, 1, phase);
                var p = Vector3.Lerp(start, end, eased);
                capsule.Move(p - transform.position);
                transform.rotation = Quaternion.Slerp(startRotation, endRotation, eased);
                ActualSpeed = 0;
                // A blocked exit holds the timer 0.02 s short of the end, so each later frame
                // rechecks the standing space.
                if (Phase >= 1 && State == NovaBodyState.Rising)
                {
                    if (CapsuleClear(end, profile.standingHeight))
                    {
                        SetCapsule(profile.standingHeight); Target.Release(actorId); Target = null; reading = false;
                        State = NovaBodyState.Walking; vertical = -2;
                        Finish(cancelPending ? NovaActionStatus.Cancelled : NovaActionStatus.Success,
                               cancelPending ? cancelReason : "");
                    }
                    else { LastReason = "Exit blocked; wait or use another clear exit"; timer = transitionSeconds - .02f; }
                }
                return;
            }
            if (State == NovaBodyState.Sitting || State == NovaBodyState.Reading)
            {
                holdTime += dt;
                // A duration of zero or less keeps the pose until a cancel or a stand-up.
                if (cancelPending || request.duration > 0 && holdTime >= request.duration) StartRise();
                return;
            }
            // Gravity still applies to an idle actor with zero input; with external locomotion
            // only airborne motion runs here.
            if (!externalLocomotion || State == NovaBodyState.Airborne)
                TickMotion(State == NovaBodyState.Airborne ? airDirection : Vector3.zero,
                           State == NovaBodyState.Airborne ? airSpeed : 0, dt);
        }
        /// <summary>
        /// Reading keeps the capsule on the floor at 1.28 times scale. Sitting lifts its bottom to
        /// seat height plus 0.04 at 0.98 times scale; for example, a pelvis 0.45 above the approach
        /// floor gives a bottom of 0.49.
        /// </summary>
        bool StartSit(out string reason)
        {
            reason = "";
            if (!Target || !Target.support || !Ground(Target.approach.position, .3f, out _))
            { reason = "Seat approach lost support"; return false; }
            var seat = Target.seatPelvis.position;
            float floor = Target.approach.position.y;
            var stand = new Vector3(seat.x, floor, seat.z);
            float bottom = reading ? 0 : seat.y - floor + .04f;
            float height = (reading ? 1.28f : .98f) * profile.Scale;
            // The seat support itself may overlap the seated capsule. Only
            // treat other world props as blockers here; otherwise valid
            // seating can fail forever.
            if (!CapsuleClear(stand + Vector3.up * bottom, height, Target.support))
            {
                reason = "Seat volume is blocked: " + string.Join("|",
                    Physics.OverlapCapsule(stand + Vector3.up * (bottom + profile.radius + .06f),
                        stand + Vector3.up * (bottom + height - profile.radius + .06f), profile.radius - .02f, worldMask)
                    .Where(c => c != Target.support).Select(c => c.name));
                return false;
            }
            // The move ends at the seat position on the approach floor and turns to the seat
            // pelvis rotation.
            start = transform.position; end = stand; startRotation = transform.rotation; endRotation = Target.seatPelvis.rotation;
            SetCapsule(height, bottom); timer = 0; holdTime = 0; transitionSeconds = reading ? 1.8f : 1.35f;
            State = reading ? NovaBodyState.Reading : NovaBodyState.Sitting;
            return true;
        }
        /// <summary>
        /// Fails and sets LastReason when the standing exit is blocked, leaving the actor seated;
        /// Update calls it again every frame while a cancel is pending.
        /// </summary>
        public bool StartRise()
        {
            if (!Target) return false;
            if (!CapsuleClear(Target.approach.position, profile.standingHeight)) { LastReason = "Standing exit is blocked"; return false; }
            start = transform.position; end = Target.approach.position; startRotation = transform.rotation;
            endRotation = Target.seatPelvis.rotation;
            transitionSeconds = reading ? 1.7f : 1.2f; timer = 0; State = NovaBodyState.Rising;
            return true;
        }
        /// <summary>
        /// Any transition or multi-frame state counts as busy, which blocks new requests, posture
        /// changes, jumps and direct TickMotion input.
        /// </summary>
        public bool IsBusy => PostureChanging || State == NovaBodyState.Airborne || State == NovaBodyState.Approaching ||
                              State == NovaBodyState.Climbing || State == NovaBodyState.Sitting ||
                              State == NovaBodyState.Reading || State == NovaBodyState.Rising;
        public bool PostureChanging => postureTimer < postureDuration;
        public bool ReadingPose => reading;
        public Vector3 ClimbForward => climbForward;
        public Vector3 ClimbEdge => climbEdge;
        /// <summary>
        /// While approaching it shows the travel posture; right after returning to standing it
        /// keeps showing the previous posture until the blend ends.
        /// </summary>
        public NovaBodyState VisualState => State == NovaBodyState.Approaching ? routePosture :
            State == NovaBodyState.Walking && postureTimer < postureDuration ? priorPosture : State;
        /// <summary>
        /// Example: postureTimer 0.275 of 0.55 gives 0.5 in both directions; standing counts down
        /// from 1 while the other postures count up.
        /// </summary>
        public float PostureWeight =>
            State == NovaBodyState.Walking ? 1 - Mathf.SmoothStep(0, 1, postureTimer / postureDuration)
                                           : Mathf.SmoothStep(0, 1, postureTimer / postureDuration);

        /// <summary>
        /// Runs after every Update, so the rig samples the pose the capsule reached this frame.
        /// Built-in sampling passes ActualSpeed only when walking or approaching, and rig.Apply
        /// runs every frame.
        /// </summary>
        void LateUpdate()
        {
            if (rig == null || !capsule) return;
            if (externalLocomotion && State == NovaBodyState.Approaching && ExternalAnimationSampler != null)
                ExternalAnimationSampler(ActualSpeed, Time.deltaTime);
            else if (!externalLocomotion || (State != NovaBodyState.Walking && State != NovaBodyState.Approaching))
                rig.SampleBase(State == NovaBodyState.Walking || State == NovaBodyState.Approaching ? ActualSpeed : 0,
                               Time.deltaTime);
            rig.Apply(this);
        }
    }
}
