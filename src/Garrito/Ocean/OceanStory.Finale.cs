/*
 * Plays the story's closing film and lands the player on the island. PlayFinale works out a
 * two-leg camera path around the island and stores it in a Fin record. UpdateFinale steps that
 * record each frame through a fixed timeline: camera moves, fog fade, weather, hour, beacon,
 * gulls, title and credits. EndFinale applies the finished state, saves it, places the player and
 * returns to play. A non-null fin is the shared "finale running" flag that every entry point
 * checks, and Skip and AbortCinematics also end the shorter fragment film.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Garrito.Ocean
{
    public sealed partial class OceanStory
    {
        public void PlayFinale()
        {
            // Guards against a second start; a fragment film still running is ended first so two
            // camera drivers never run together.
            if (fin != null) return;
            if (cineState != null) EndCine();
            EnsureIsland();
            // If no island root exists there is nothing to frame, so the finale does not start.
            if (!islandRoot) return;
            CloseJournal();
            // close any open click card so its buttons cannot act under the film
            ctx.Hud?.ShowCard(null, null);
            cine?.HideBubble();
            var cam = ctx.Camera.transform;
            const float fH = 44; // lowest height for the far shots, a few metres above the surface
            // Aim point is the island's bounds centre, with its height clamped into 44..52; a
            // centre at y=70 becomes 52 and one at y=30 becomes 44.
            var at = islCentre; at.y = Mathf.Max(fH, Mathf.Min(at.y, fH + 8));
            var inward = ctx.PlayerPos - islPos; inward.y = 0;
            // Horizontal direction from island to player, falling back to +Z when the player
            // stands on the island's position.
            inward = inward.sqrMagnitude > 1e-6f ? inward.normalized : Vector3.forward;
            Vector3 p1;
            // With an authored camera spawn, the first stop is 60% of the way from the island to
            // it and no lower than 46; without one it is 110 m out toward the player at height 52.
            if (cam1T) { p1 = (cam1T.position - islPos) * 0.6f + islPos; p1.y = Mathf.Max(cam1T.position.y, fH + 2); }
            else { p1 = islPos + inward * 110f; p1.y = fH + 8; }
            Vector3 p2;
            // The fallback second stop is 80 m sideways (inward turned 90° about Y) plus 40 m
            // toward the player, at height 66.
            if (cam2T) p2 = cam2T.position;
            else { p2 = islPos + new Vector3(inward.z, 0, -inward.x) * 80f + inward * 40f; p2.y = fH + 22; }
            // Authored camera spawns are looked through along the reverse of their forward axis;
            // fallback shots look at the aim point.
            var q1 = cam1T ? Quaternion.LookRotation(-cam1T.forward, cam1T.up) : Quaternion.LookRotation(at - p1);
            // The fallback second shot aims 35% of the way from the aim point toward the beacon.
            var q2 = cam2T ? Quaternion.LookRotation(-cam2T.forward, cam2T.up) : Quaternion.LookRotation(Vector3.Lerp(at, BeaconPos, 0.35f) - p2);
            // p0/q0 capture the current view so the first leg starts from exactly where the
            // player's camera was.
            fin = new Fin { t = 0, p0 = cam.position, q0 = cam.rotation, p1 = p1, p2 = p2, q1 = q1, q2 = q2, h0 = ctx.Hour };
            prevStage = "play";
            ctx.SetStage("story");
            cine?.Letterbox(true);
            StopEscort();
            ctx.SetRain?.Invoke(true);
            OceanBus.Emit("story-finale", null);
        }
        void UpdateFinale(float dt)
        {
            // f.t is seconds since PlayFinale; every threshold below is measured against it, up to
            // FinDur (22 s).
            var f = fin; f.t += dt; var t = f.t;
            var cam = ctx.Camera.transform;
            // Leg one runs 0–2.5 s; leg two runs 2.5–16 s and is clamped, so the camera holds at
            // p2 until the end.
            if (t < 2.5f)
            {
                var e = OceanMath.Ease(t / 2.5f);
                cam.position = Vector3.LerpUnclamped(f.p0, f.p1, e);
                cam.rotation = Quaternion.Slerp(f.q0, f.q1, e);
            }
            else
            {
                var e = OceanMath.Ease(Mathf.Min(1, (t - 2.5f) / 13.5f));
                // The sine adds a lift of up to 6 m at mid-pan and none at either end.
                cam.position = Vector3.LerpUnclamped(f.p1, f.p2, e) + Vector3.up * (Mathf.Sin(e * Mathf.PI) * 6f);   // it pans, it does not loop
                cam.rotation = Quaternion.Slerp(f.q1, f.q2, e);
            }
            // fogK stays 1 until 0.5 s and then falls linearly to 0 at 6 s; at t=3.25 it is 0.5.
            fogK = Mathf.Max(0, 1f - Mathf.Max(0, t - 0.5f) / 5.5f);    // the ring fades over the first six seconds
            // One-shot at 3 s: rain stops and the current hour becomes the start of the clock
            // easing.
            if (t > 3 && !f.sun)
            {
                f.sun = true; ctx.SetRain?.Invoke(false); f.hs = ctx.Hour;
            }
            if (f.sun && ctx.SetHour != null)
            {
                var u = Mathf.Min(1, (t - 3) / 4f);
                // to is the forward distance on a 24-hour clock to 16.6; from 10.0 it is 6.6, from
                // 20.0 it is 20.6, so time only ever runs forward over the 4 s ease.
                var to = 16.6f - f.hs; if (to < 0) to += 24;
                ctx.SetHour(f.hs + to * OceanMath.Ease(u));
            }
            // A sun pulse from 3 to 9 s, peaking at 0.35 at 6 s.
            cine?.SetSun(t > 3 && t < 9 ? 0.35f * Mathf.Sin(Mathf.PI * (t - 3) / 6f) : 0f);
            if (t > 4.5f) f.beacon = true;
            // The beacon warms from 0 at 4.5 s to full at 6 s and stays lit.
            if (f.beacon) LightBeacon(Mathf.Min(1, (t - 4.5f) / 1.5f));
            if (t > 4 && !f.gulls)
            {
                f.gulls = true; EnsureGulls();
            }
            // The title shows from 7.5 to 12.5 s while its scale grows from 1 to 1.06; credits
            // follow from 13.5 to 20.5 s.
            cine?.ShowTitle(t > 7.5f && t < 12.5f, 1f + Mathf.Min(1, Mathf.Max(0, t - 7.5f) / 5f) * 0.06f);
            cine?.ShowCredits(t > 13.5f && t < 20.5f);
            if (t >= FinDur) EndFinale();
        }
        void EndFinale()
        {
            var f = fin;
            if (f == null) return;
            // fin is cleared first, so a second call (a skip followed by the timeout) returns at
            // once and Frame stops driving the finale.
            fin = null;
            LiftFogNow();
            LightBeacon(1f);                 // idempotent end state: the beacon's full bloom, gulls and all
            EnsureGulls();
            ctx.SetRain?.Invoke(null);       // the player's own rain/clear choice, back in force
            ctx.SetHour?.Invoke(16.6f);      // the afternoon, also when a skip cut the easing short
            cine?.ResetFinale();
            cine?.Letterbox(false);
            // This flag is what ChapterNow, Sync, the journal and Persist read as "story
            // finished".
            finale = true;
            Journal(D["finale"]["journal"].Str(""));
            Persist();
            // Put the player down at the island's landing spot.
            var pl = ctx.Player;
            if (pl != null && pl.Transform && landingT)
            {
                var lp = landingT.position;
                // The player is set 0.35 below the Surface height at the landing spawn's XZ.
                pl.Teleport(new Vector3(lp.x, Surface - 0.35f, lp.z));
                var face = -landingT.right;
                // When the landing spawn's right axis is vertical, so that its XZ part is near
                // zero, the player faces the island instead.
                if (Mathf.Abs(face.x) + Mathf.Abs(face.z) < 1e-4f) face = islPos - lp;
                pl.Yaw = OceanCoords.Heading(face.x, face.z);
                ctx.Stream?.Update(pl.Position);
            }
            ctx.SetStage("play");
            // Ends the final quest's landfall step, but only if that step is the active one.
            AdvanceIf("land-finale", "landfall");
            Later(0.4f, () => SayMara(D["finale"]["after"].Str(""), 6.5f));
            Sync();
        }
        // Ends the running fragment cinematic or the finale at once.
        public void Skip()
        {
            // Putting t at dur and updating with 0 makes UpdateCine reach u>=1 and call EndCine,
            // so a skipped fragment film ends on the same path as a finished one.
            if (cineState != null) { cineState.t = cineState.dur; UpdateCine(0); return; }
            if (fin != null)
            {
                // Performs the 3 s weather step if the skip jumps over it.
                if (!fin.sun) ctx.SetRain?.Invoke(false);
                fin.t = FinDur; EndFinale();
            }
        }
        public void AbortCinematics()
        {
            if (cineState != null)
            {
                var c = cineState; cineState = null;
                // Same fragment clean-up as EndCine: the live fragment is dropped, an older one is
                // only destroyed.
                if (frag == c.F) DropFrag(); else DestroyFrag(c.F);
                AdvanceIf(QID(c.n), "fragment");
            }
            // The finale is dropped without setting finale, so landfall can trigger it again; rain
            // returns to the player's choice.
            if (fin != null) { fin = null; ctx.SetRain?.Invoke(null); }
            cine?.ResetFinale(); cine?.Letterbox(false); cine?.HideBubble();
        }
    }
}
