/*
 * Positions the context's camera each frame: Chase computes a rest point orbiting the player from
 * input yaw and pitch, eases a lagged ideal point toward it, then pulls the eye in along a physics
 * cast from the player so it stays in front of geometry. Effects then layers FOV easing, decaying
 * jolt, optional reflected shake and storm sway on top. A set pose override is applied after the
 * chase math, so lag and arm state keep updating underneath. Yaw and pitch live on the input
 * object in radians; this class only converts them to degrees.
 */
using System.Reflection;
using UnityEngine;

namespace Garrito.Ocean
{
    // Third-person chase camera: exponential rate lag, cuts on teleports,
    // a screen-centre spring arm so geometry cannot hide the player,
    // plus FOV kick, jolt recovery and storm impulses. Stages override via a pose.
    public sealed class OceanCamera
    {
        public struct Pose { public Vector3 Position; public Vector3 LookAt; public float Fov; }

        private readonly OceanContext ctx;

        private Vector3 ideal;
        private float boom;
        /// <summary>
        /// camT and camFrame hold the game time and frame of the last chase; tele holds the last
        /// teleport stamp seen, starting at -1 so any real stamp counts as new.
        /// </summary>
        private float camT;
        private bool init;
        private float tele = -1f;
        private int camFrame = -100; // frame of our last chase

        // Optional camera-shake value exposed by OceanContext, read reflectively so
        // this class has no compile dependency on it. Being gone is exactly "shake = 0".
        private static MemberInfo shakeMember;
        private static bool shakeLooked;

        public OceanCamera(OceanContext context)
        {
            ctx = context;
            // Registers itself on the context, which is how OceanWorld's loop reaches Follow and
            // Snap.
            ctx.ChaseCamera = this;
        }

        public Camera Camera => ctx.Camera;

        public float Yaw
        {
            // Stored negated in radians on the input, so +10 degrees here is -0.1745 radians
            // there; reads 0 without input.
            get => ctx.Input == null ? 0f : -ctx.Input.CamYaw * Mathf.Rad2Deg;
            set { if (ctx.Input != null) ctx.Input.CamYaw = -value * Mathf.Deg2Rad; }
        }
        public float Pitch
        {
            get => ctx.Input == null ? 14f : ctx.Input.CamPitch * Mathf.Rad2Deg;
            // Clamped to -0.6..1.1 radians, about -34 to 63 degrees; the getter's 14 is only a
            // fallback when input is absent.
            set { if (ctx.Input != null) ctx.Input.CamPitch = Mathf.Clamp(value * Mathf.Deg2Rad, -0.6f, 1.1f); }
        }

        public Pose? Override { get; private set; }
        public float Boom => boom;          // spring-arm length
        public Vector3 Ideal => ideal;      // un-boomed rest point

        public void SetOverride(Pose pose) { Override = pose; Place(pose); }
        /// <summary>
        /// Restores the base FOV a pose may have changed; the position waits for the next chase.
        /// </summary>
        public void ClearOverride() { Override = null; ctx.Camera.fieldOfView = ctx.FovBase; }

        private void Place(Pose pose)
        {
            var tr = ctx.Camera.transform;
            tr.position = pose.Position;
            tr.LookAt(pose.LookAt, Vector3.up);
            if (pose.Fov > 0f) ctx.Camera.fieldOfView = pose.Fov;
        }

        public void Follow(float dt) => Chase(dt, false);

        // Cuts straight to the chase position without damping.
        public void Snap() => Chase(0f, true);

        private void Chase(float dt, bool snap)
        {
            var pc = ctx.Player;
            var input = ctx.Input;
            // Without a player, fish or input there is nothing to chase, but an override still
            // gets placed.
            if (pc == null || pc.Transform == null || pc.Fish == null || input == null)
            {
                if (Override.HasValue) Place(Override.Value);
                return;
            }

            var camTr = ctx.Camera.transform;
            Vector3 fishPos = pc.Transform.position;
            float dist = pc.Fish.Cam;
            float yaw = pc.WebYaw + input.CamYaw;
            float pitch = input.CamPitch;

            // Example: dist 10 and pitch 0.5 rad put rest 8.78 units out horizontally and 4.79 +
            // 1.5 = 6.29 units up.
            Vector3 rest = fishPos
                + new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw)) * (dist * Mathf.Cos(pitch))
                + new Vector3(0f, dist * Mathf.Sin(pitch) + 1.5f, 0f);

            // A fresh start when never run, or after more than 0.25 s of game time or 5 frames
            // since the last chase; ideal then eases from wherever the camera already sits.
            bool first = !init ||
                ctx.T - camT > 0.25f ||
                Time.frameCount - camFrame > 5;
            // Cut on snap, on a rest jump over 40 units (1600 is 40 squared), or on a newer
            // teleport stamp; a fresh start skips these tests.
            bool cut = snap || !first && ((ideal - rest).sqrMagnitude > 1600f || ctx.LastTeleport > tele);
            if (snap) first = false;
            camT = ctx.T;
            tele = ctx.LastTeleport;
            init = true;
            camFrame = Time.frameCount;

            // Distance lag is deliberately steady (the arm below supplies the squash).
            float k = 1f - Mathf.Exp(-dt * 4f);
            // k = 1 - e^(-4dt): at dt 1/60 about 0.064 of the gap closes per frame; Snap passes dt
            // 0, so k is 0 and only the cut branch moves ideal.
            if (first) ideal = Vector3.Lerp(camTr.position, rest, k);
            else if (cut) ideal = rest;
            else ideal = Vector3.Lerp(ideal, rest, k);
            ideal.y = Mathf.Min(ideal.y, fishPos.y > 35f
                ? 46f : 37.5f);

            // Screen-centre spring arm: the player stays dead centre and the eye
            // collapses onto them when geometry sits between.
            var probe = ctx.Physics;
            if (probe != null)
            {
                var arm = probe.CastCamera(fishPos, ideal);
                // Arm length is the cast's hit distance, floored at 0.3, or at Len when Len is
                // shorter.
                float safe = Mathf.Max(Mathf.Min(0.3f, arm.Len), arm.Dist);
                // Shrinks at once when the cast is shorter than the current arm, or on a fresh
                // start or cut; otherwise grows toward min(safe, Len) at rate 2.2.
                if (first || cut || safe < boom) boom = safe;
                else boom += (Mathf.Min(safe, arm.Len) - boom) * (1f - Mathf.Exp(-dt * 2.2f));
                camTr.position = arm.Pivot + arm.Dir * boom;
            }
            else camTr.position = ideal;

            // Always look at the held fish, even boomed in tight.
            camTr.LookAt(fishPos + Vector3.up, Vector3.up);
            if (Override.HasValue) { Place(Override.Value); return; }

            Effects(dt, camTr);
        }

        private void Effects(float dt, Transform camTr)
        {
            var cam = ctx.Camera;
            float targetFov = ctx.FovBase + ctx.FovKick;
            float cur = cam.fieldOfView;
            // Eases FOV toward base plus kick at FovKickRate, snapping once within 0.01 degrees.
            if (Mathf.Abs(targetFov - cur) > 0.01f) cam.fieldOfView = cur + (targetFov - cur) * (1f - Mathf.Exp(-dt * ctx.FovKickRate));
            else if (cur != targetFov) cam.fieldOfView = targetFov;

            // Jolt decays 1.5 per second, so a jolt of 1 is gone in about 0.67 s.
            ctx.CameraJolt = Mathf.Max(0f, ctx.CameraJolt - dt * 1.5f);
            float shake = Mathf.Max(ctx.CameraJolt, ExternalShake());

            float storm = ctx.StormFactor;
            float timeNow = ctx.T;
            // Sway only in the play stage, above water, with the camera below y 63 and some storm
            // or shake.
            if (ctx.Stage == "play" && !ctx.Underwater && camTr.position.y < 63f
                && (storm > 0.01f || shake > 0f))
            {
                float js = shake * shake;
                Vector3 left = camTr.position;
                left.x -= (storm * 0.06f + js * 0.25f) * Mathf.Sin(timeNow * 13.1f) + storm * 0.18f * Mathf.Sin(timeNow * 1.1f);
                left.z += (storm * 0.06f + js * 0.25f) * Mathf.Sin(timeNow * 11.7f + 1f) + storm * 0.14f * Mathf.Sin(timeNow * 0.9f + 2f);
                if (left.y > 39.2f) left.y += storm * 0.32f * Mathf.Sin(timeNow * 1.35f) + js * 0.2f * Mathf.Sin(timeNow * 17f);
                camTr.position = left;
                float roll = -(storm * 0.045f * Mathf.Sin(timeNow * 0.85f) + js * 0.02f * Mathf.Sin(timeNow * 19f)) * Mathf.Rad2Deg;
                camTr.Rotate(0f, 0f, roll, Space.Self);
            }
        }

        // Optional "CameraShake" float on the context, looked up once; a missing
        // symbol simply stays 0.
        private float ExternalShake()
        {
            if (!shakeLooked)
            {
                shakeLooked = true;
                const BindingFlags any = BindingFlags.Public | BindingFlags.Instance;
                var field = typeof(OceanContext).GetField("CameraShake", any);
                // A float field wins; a readable float property is the fallback; any other type
                // counts as absent.
                if (field != null && field.FieldType == typeof(float)) shakeMember = field;
                var prop = typeof(OceanContext).GetProperty("CameraShake", any);
                if (shakeMember == null && prop != null &&
                    prop.PropertyType == typeof(float) && prop.CanRead) shakeMember = prop;
            }
            if (shakeMember is FieldInfo f) return (float)f.GetValue(ctx);
            if (shakeMember is PropertyInfo p) return (float)p.GetValue(ctx);
            return 0f;
        }

        // Idle-pick orbit around the start point.
        public void PickOrbit()
        {
            // Angle advances 0.12 rad per game second, one lap about every 52 s, on an 18-unit
            // circle at height 45.
            float x = ctx.Start.x, z = ctx.Start.z, t = ctx.T * 0.12f;
            var camTr = ctx.Camera.transform;
            camTr.position = new Vector3(x - Mathf.Cos(t) * 18f, 45f, z + Mathf.Sin(t) * 18f);
            camTr.LookAt(new Vector3(x, OceanWorld.Surface, z), Vector3.up);
            if (!Override.HasValue && ctx.Camera.fieldOfView != ctx.FovBase) ctx.Camera.fieldOfView = ctx.FovBase;
        }
    }
}
