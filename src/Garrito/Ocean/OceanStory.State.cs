/*
 * Holds the story's constants, shared state and nested record types, and drives it frame by frame.
 * Tick, the gameplay update, only checks the fragment for opening, hints and pickup, and for
 * normal play queues a pickup in pendingPickup. Frame runs every frame: it fires due timers,
 * starts a queued pickup, advances the films on real time while paused, updates every visual and
 * checks landfall. Pickup starts a short orbit film around the fragment; UpdateCine moves the
 * camera and piece, and EndCine tears the film down, advances the fragment quest and calls Sync.
 */
using System;
using UnityEngine;

namespace Garrito.Ocean
{
    public sealed partial class OceanStory
    {
        /// <summary>
        /// Distance in metres within which an open fragment is picked up.
        /// </summary>
        const float PickR = 3.5f;
        const float CineDur = 3.2f;
        const float FinDur = 22f;
        /// <summary>
        /// Water surface height, used to place the island, fog, player and underwater shots.
        /// </summary>
        const float Surface = 38f;
        /// <summary>
        /// Separator for stored journal entries.
        /// </summary>
        const char Sep = '\u001e';

        readonly OceanContext ctx;
        readonly OceanNode D, mara;
        readonly Vector3 islPos;
        readonly float islRotY, fogR, trigR;
        bool finale, unread, unlocked, markerOn;
        bool fogEntered;
        OceanJournal journalUi;
        OceanCinematic cine;
        Cine cineState;
        Fin fin;
        Frag frag;
        Frag pendingPickup;

        sealed class Cine
        {
            /// <summary>
            /// t is elapsed time, dur the length, a0 the start angle, r the orbit radius, h the
            /// height above the centre c.
            /// </summary>
            public float t, dur, a0, r, h;
            public Vector3 c;
            public Frag F;
            public int n;
        }
        sealed class Fin
        {
            /// <summary>
            /// h0 is the hour at the finale's start and hs the hour when the sun step ran; the
            /// flags mark one-shot steps already done.
            /// </summary>
            public float t, h0, hs;
            public Vector3 p0, p1, p2;
            public Quaternion q0, q1, q2;
            public bool sun, beacon, gulls;
        }
        sealed class Frag
        {
            public int n;
            public OceanNode f;
            public Transform root, holder, model, halo, prop;
            public Renderer haloR;
            public Animation propAnim;
            public Vector3 basePos;
            /// <summary>
            /// 0 means the lid is closed, values between 0 and 1 mean it is opening, and 1 means
            /// the piece can be picked up.
            /// </summary>
            public float open;
        }
        sealed class Cloud
        {
            public Transform t;
            public Renderer r;
            public Vector3 basePos;
            public float ph, o, sx, sy;
        }
        sealed class Gull
        {
            public Transform g, L, R;
            public float r, h, sp, ph, fl;
        }
        sealed class FragmentStep : OceanQuestStep
        {
            public override Vector3? Target(OceanQuests q, OceanQuests.Run run)
            {
                var story = q.Ctx.Story;
                // Without a story the default marker is used.
                if (story == null) return q.DefaultTarget(run);
                return story.FragmentTarget(q, run);
            }
            public override void Leave(OceanQuests q, OceanQuests.Run run)
            {
                // Clears the hidden flag so that the next step's marker shows.
                q.Ctx.QuestTargetHidden = false;
            }
        }
        sealed class LandfallStep : OceanQuestStep
        {
        }

        // Calls without a whale come from QA: they end a running cinematic and
        // pick up at once.
        public void Tick(float dt, Vector3 player, bool playing, OceanWhale whale, bool lamp)
        {
            if (!playing) return;
            var qa = whale == null;
            // A QA call ends a running film at once; UpdateFragPlay then picks up directly,
            // without queueing.
            if (qa && cineState != null) EndCine();
            UpdateFragPlay(player, lamp, qa);              // pickup flow, gates, Mara's one-shot hint
        }

        internal void Frame(float dt)
        {
            for (int i = 0; i < timers.Count; i++)
                if (Time.unscaledTime >= timers[i].Item1)
                {
                    // i-- keeps the loop on the next entry after a removal; actions added while
                    // the loop runs are appended and run in this pass if already due.
                    var act = timers[i].Item2; timers.RemoveAt(i--);
                    // A failing action is logged so that the remaining timers still run.
                    try { act(); } catch (Exception e) { Debug.LogException(e); }
                }
            if (pendingPickup != null)  // pickups queued by Tick run here
            {
                var held = pendingPickup; pendingPickup = null;
                // The queued pickup runs only if that fragment is still the live one, no film is
                // running and the stage is still play.
                if (held == frag && cineState == null && ctx.Stage == "play") Pickup(held);
            }
            // While paused, the films advance on real frame time so they keep playing.
            var k = ctx.Paused ? ctx.RealDt : dt;
            if (cineState != null) UpdateCine(k);
            if (fin != null) UpdateFinale(k);
            UpdateFragVisual(dt);
            UpdateFog(dt);
            UpdateEscort();
            UpdateBeacon(dt);
            UpdateGulls();
            CheckLandfall();
            RouteGlows();
            // Space skips the finale after its first two seconds
            if (cine != null && fin != null && fin.t > 2f && ctx.Input != null && ctx.Input.Down(KeyCode.Space)) Skip();
            cine?.Tick();
        }
        internal void LateFrame() => LateFog();
        internal void Release()
        {
            OceanOverlayBridge.Hold(ref glowHeld, false);
            journalUi?.Hide();
            // The keys are the material copies made by GlowMats; they are destroyed here.
            foreach (var m in baseEmissive.Keys) if (m) UnityEngine.Object.Destroy(m);
            baseEmissive.Clear();
        }

        // ---- pickup: fragment encounter ---------------------------------
        void Pickup(Frag F)
        {
            var n = F.n;
            var lp = F.root.position;
            var P = ctx.PlayerPos;
            // a0 = atan2(dz, -dx) makes the orbit start at c + (P - lp) scaled to r on the
            // horizontal plane, that is, 6.5 m out on the player's side and 2.2 m up.
            cineState = new Cine { t = 0, dur = CineDur, c = lp, a0 = Mathf.Atan2(P.z - lp.z, -(P.x - lp.x)), r = 6.5f, h = 2.2f, F = F, n = n };
            // The piece is granted and saved at the start, so an interrupted film does not lose
            // it.
            Grant(n, true);
            prevStage = ctx.Stage;
            ctx.SetStage("story");
            cine?.Letterbox(true);
            var sp = D["speaker"];
            cine?.Say(OceanText.Get("story.speaker.line", sp["name"].Str(OceanText.Get("story.speaker")), n), OceanTheme.Hex(sp["color"].Str("#ffc24a")), OceanChart.PieceIcon(n), F.f["line"].Str(""), 6);
        }
        void UpdateCine(float dt)
        {
            var c = cineState; c.t += dt;
            var u = Mathf.Min(1, c.t / c.dur); var e = OceanMath.Ease(u);
            // The camera swings 2.1 rad (about 120°) over the film.
            var a = c.a0 + e * 2.1f;
            var cam = ctx.Camera.transform;
            var pos = new Vector3(c.c.x - Mathf.Cos(a) * c.r, c.c.y + c.h - e * 0.8f, c.c.z + Mathf.Sin(a) * c.r);
            if (pos.y > Surface - 0.6f && c.c.y < Surface - 2f) pos.y = Surface - 0.6f;   // keep the camera below the surface for underwater pieces
            if (ctx.Physics != null)
            {
                var inner = ctx.Physics.CastCamera(c.c, pos);
                // The camera is cast from the piece toward the wanted spot and kept at least 1.2 m
                // from the pivot.
                cam.position = inner.Pivot + inner.Dir * Mathf.Max(1.2f, inner.Dist);
            }
            else cam.position = pos;
            cam.LookAt(c.c, Vector3.up);
            var F = c.F;
            if (F != null && F.root)
            {
                // The piece rises 0.6 m while it spins faster and its scale pulses to 1.35× at the
                // midpoint.
                F.root.position = c.c + Vector3.up * (e * 0.6f);
                F.holder.Rotate(Vector3.up, -dt * (1.2f + 5f * e) * Mathf.Rad2Deg, Space.Self);
                var pulse = 1f + 0.35f * Mathf.Sin(u * Mathf.PI);
                F.holder.localScale = Vector3.one * pulse;
                F.halo.localScale = Vector3.one * (3.4f + 3f * e);
            }
            if (u >= 1) EndCine();
        }
        void EndCine()
        {
            var c = cineState; if (c == null) return;
            cineState = null;
            cine?.Letterbox(false);
            if (frag == c.F) DropFrag(); else DestroyFrag(c.F);
            // Returns to the stage held before the pickup, or to play if that stage was story
            // itself.
            if (ctx.Stage == "story") ctx.SetStage(prevStage == "story" ? "play" : prevStage ?? "play");
            ctx.Toast(OceanText.Get("story.fragment.toast", c.n));
            AdvanceIf(QID(c.n), "fragment");
            Sync();
        }
        void CheckLandfall()     // walking up to the island is the final step
        {
            // Landfall is checked only in play, with no finale running or done.
            if (fin != null || finale || ctx.Stage != "play" || !ctx.PlayerTransform) return;
            var q = ctx.Quests?.Active; if (q == null || q.Type != "landfall") return;
            // Uses the step's radius, defaulting to trigR, measured on the horizontal plane.
            if (XZ(ctx.PlayerPos, islPos) < q.StepDef["radius"].Num(trigR)) PlayFinale();
        }
    }
}
