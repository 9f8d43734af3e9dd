/*
 * Runs a photo mode in which the game camera detaches from the player and flies within a bounded
 * range of the diver while the simulation runs slowed, grading whatever it frames. Each Tick
 * applies keyboard, joystick, pinch and wheel input, clamps the camera against range, seabed and
 * terrain, eases the field of view, fires any pending shot, and every 0.15 s runs Detect to
 * refresh the focus ring and label. Detect gathers candidate subjects from several world sources
 * and scores each one with Score, falling back to Places for landmark shots. TakeShot reuses
 * Detect, grabs a JPEG through Capture, records it in the bestiary and fills the result page.
 * Enter and Exit must stay paired: they set and undo the time scale, freeze hold, HUD hiding and
 * escape handler.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Garrito.Ocean
{
// The photo drone: a detached camera flies near the diver through the
// water and judges its own shot. Detect() is a pure function of (camera,
// creature transforms, district data); TakeShot renders that same frame
// into a JPEG thumb, files it in the bestiary under the kind, and reports
// the stars and behaviour. The ring/readout and the result page are
// view-only.
public sealed class OceanPhoto : OceanSystem
{
    public bool Active => active;
    public LastShot Last { get; private set; }
    public OceanPhotoView View => view;
    public bool HideFish { get => hideFish; set => hideFish = value; }   // default OFF — fish stay
    public float Fov => fov;
    /// <summary>
    /// Ratio of the tangents of the half angles at entry and now; for example, an entry fov of 60
    /// and a current fov of 30 give tan 30° / tan 15° ≈ 2.15.
    /// </summary>
    public float Zoom => Mathf.Tan(fov0 * .5f * Mathf.Deg2Rad) / Mathf.Tan(fov * .5f * Mathf.Deg2Rad);
    public Transform Octopus
    {
        get
        {
            // The spawned octopus comes first, then the first registry creature of kind "octopus"
            // whose transform is still alive.
            if (octopus) return octopus;
            var f = Ctx.Fauna;
            if (f == null) return null;
            foreach (var c in f.Creatures) if (c.kind == "octopus" && c.o) return c.o;
            return null;
        }
    }

    /// <summary>
    /// Slow is the time scale while active, Range the furthest the drone may be from the diver,
    /// Move its speed per second, and FovMin/FovMax the zoom limits in degrees.
    /// </summary>
    public const float Slow = .25f, Range = 12f, Move = 5f, FovMin = 16f, FovMax = 75f;
    /// <summary>
    /// Pixel length of the thumb's long side.
    /// </summary>
    public const int Thumb = 320;

    /// <summary>
    /// Score fills its result fields on a shallow copy, so gathered candidates and the stored
    /// extras are never modified.
    /// </summary>
    public sealed class Subject
    {
        public string Id; public Transform O; public Vector3 Pos; public Vector3? Fwd;
        public bool Place; public string State; public bool Air; public bool Singing;
        public float Dist, Dc, Frac, Facing, Pts;
        public int Stars; public float SizeS, CenterS, FaceS;
        public string BehKey, BehLabel;
        internal Subject Copy() => (Subject)MemberwiseClone();
    }
    /// <summary>
    /// Shot may be the stored best for the kind rather than the frame just taken.
    /// </summary>
    public sealed class LastShot { public string Id; public string Beh; public int Stars; public OceanPhotoShot Shot; public bool IsNew, IsBest; }
    sealed class Blend { public float t; public float fov; public Vector3 pos; public Quaternion rot; }
    /// <summary>
    /// Null fields fall back to Score's defaults; BehSet makes Beh the behaviour even when it is
    /// null, skipping Special.
    /// </summary>
    sealed class ScoreOpts { public float? MaxD; public float? MinFrac; public bool NoOcc; public bool NoFacing; public bool BehSet; public (string, string)? Beh; }

    // File name → kind, kinds taken from the registry as they are, ranges,
    // hull-line height offsets, fallback sizes.
    static readonly Dictionary<string, string> Files = new()
    {
        ["fish-serebryanka"] = "serebryanka", ["fish-limonka"] = "limonka",
        ["fish-ogonyok"] = "ogonyok", ["fish-parrot"] = "parrot",
        ["fish-butterfly"] = "butterfly", ["fauna-flyingfish"] = "flyingfish",
        ["fauna-dolphin"] = "dolphin",
    };
    static readonly HashSet<string> Kinds = new() { "jelly", "turtle", "moray", "crab", "shark", "octopus", "angler", "glowjelly", "otter" };
    /// <summary>
    /// Overrides Score's default maximum distance for these ids.
    /// </summary>
    static readonly Dictionary<string, float> MaxDistance = new()
    {
        ["gull"] = 75, ["dolphin"] = 55, ["flyingfish"] = 45, ["guard"] = 45,
    };
    /// <summary>
    /// Added to the transform's y before scoring, so the aim point sits on the body rather than at
    /// the pivot.
    /// </summary>
    static readonly Dictionary<string, float> Cy = new()
    {
        ["octopus"] = .8f, ["crab"] = .3f, ["moray"] = .3f,
    };
    /// <summary>
    /// Used only when the bestiary entry has no size; SizeOf falls back to 0.5 for anything else.
    /// </summary>
    static readonly Dictionary<string, float> SizeFallback = new()
    {
        ["barry"] = 11f, ["dolphin"] = 1.3f, ["flyingfish"] = .45f, ["guard"] = 1f,
        ["gull"] = .6f, ["shark"] = 1.8f, ["turtle"] = 1.3f, ["octopus"] = 1.4f,
    };
    /// <summary>
    /// Ids with their own "photo.special." tip text, which TipFor uses when no single axis is weak.
    /// </summary>
    static readonly HashSet<string> SpecialTip = new() { "barry", "dolphin", "octopus", "angler", "guard", "glowjelly" };
    const float S = 38f;
    static readonly Vector2 OctoAt = new(-30, 4);

    /// <summary>
    /// reg marks that registration was attempted; act marks that the action bar took the photo
    /// action; shootReq is consumed by the next active Tick.
    /// </summary>
    bool active, reg, act, hideFish, shootReq;
    Vector3 pos;
    /// <summary>
    /// fov is the value applied to the camera, fovT the target it eases toward, and fov0 the
    /// camera's fov at entry, which the exit blend returns to.
    /// </summary>
    float yaw, pitch, fov = 60f, fovT = 60f, fov0 = 60f;
    float focusT;
    /// <summary>
    /// Starting far in the past keeps the first toggle and the first shot from being debounced.
    /// </summary>
    float toggled = -1e9f, lastShot = -1e9f;
    internal Vector2 joy;
    /// <summary>
    /// Finger distance and fovT at pinch start; PinchMove scales from these.
    /// </summary>
    internal (float d, float f)? pinch;
    /// <summary>
    /// Non-null only while the camera is being eased back after Exit.
    /// </summary>
    Blend blend;
    string focusKey;
    readonly List<Subject> extras = new();
    OceanPhotoView view;
    OceanButton fallback;
    Transform octopus, fishRoot;
    readonly List<Renderer> fishRenderers = new();
    bool fishHidden;
    /// <summary>
    /// Frame of the last Enter or Exit, so the P key and a button cannot toggle twice in one frame.
    /// </summary>
    int toggledFrame = -1;
    /// <summary>
    /// The active state each HUD layer had before hiding, so restoring does not switch on a layer
    /// that was already off.
    /// </summary>
    readonly Dictionary<OceanHudLayer, bool> hudSaved = new();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void Register()
        => OceanSystems.Register<OceanPhoto>(520);

    public override void Init()
    {
        Ctx.Photo = this;
        EnsureOctopus();
        // Leaving the "play" stage always drops out of photo mode.
        OceanBus.On("stage", st => { if (st as string != "play") Exit(); });
        // The view exists only with a scaled HUD; every view call below uses ?. so the mode still
        // works without one.
        if (Ctx.Hud != null && Ctx.Hud.Scaler)
        { view = new OceanPhotoView(Ctx, this); view.Build(Ctx.Hud.LayerFull(OceanHudLayer.Overlay)); }
    }
    public override void Dispose()
    {
        // Undoes only the time scale and freeze hold, the shared state that would otherwise
        // outlive this system.
        if (active) { active = false; Ctx.SetTimeScale("photo", null); OceanFreeze.Release(Ctx, "photo"); }
        view?.Dispose();
        if (Ctx.Photo == this) Ctx.Photo = null;
    }

    // Octopus coordinate: FromWeb(−30, 20, 4), floor-snapped.
    void EnsureOctopus()
    {
        var f = Ctx.Fauna;
        if (f == null) return;
        // No extra octopus is spawned when the registry already has one.
        foreach (var c in f.Creatures) if (c.kind == "octopus") return;
        Transform root;
        // A model load failure is logged and leaves no octopus.
        try { root = OceanLife.Model("fauna-octopus-car", Ctx.WorldRoot, 1, "Idle", 1); }
        catch (Exception e) { Debug.LogWarning("[photo] octopus " + e.Message); return; }
        root.name = "fauna-octopus-car (photo)";
        var p = OceanCoords.FromWeb(OctoAt.x, 20, OctoAt.y);
        // Sets the height to 0.05 above what FloorFrom returns for this spot.
        p.y = Ctx.FloorFrom(p, 30f) + .05f;
        root.SetPositionAndRotation(p, OceanCoords.YawRotationFromWeb(2.2f));
        octopus = root;
        // A plain extra entry: framing it is enough.
        extras.Add(new Subject { Id = "octopus", O = root });
    }

    public bool Enter()
    {
        var cam = Ctx.Camera;
        // Refuses when already active, outside play, without a live player transform, or without a
        // camera.
        if (active || Ctx.Stage != "play" || Ctx.Player == null || !Ctx.Player.Transform || !cam) return false;
        // Toggles closer together than 0.25 s of unscaled time are ignored, so a double tap cannot
        // exit and re-enter at once.
        if (Time.unscaledTime - toggled < .25f) return false;
        toggled = Time.unscaledTime; toggledFrame = Time.frameCount;
        active = true;
        fov0 = fov = fovT = cam.fieldOfView;
        pos = cam.transform.position;
        var f = cam.transform.forward;
        // Yaw and pitch in radians from the forward vector: forward (0,0,1) gives yaw 0 and pitch
        // 0, and (1,0,0) gives yaw π/2.
        yaw = Mathf.Atan2(f.x, f.z);
        pitch = Mathf.Asin(Mathf.Clamp(f.y, -1f, 1f));
        // Clears input, the exit blend, focus state and any pending shot left over from the
        // previous session.
        joy = Vector2.zero; pinch = null; blend = null; focusT = 0f; focusKey = null; shootReq = false;
        Ctx.SetTimeScale("photo", Slow);                  // the sim runs on, slowed
        OceanFreeze.Hold(Ctx, "photo");
        HideHud(true);
        view?.Show(true); view?.HideResult(true);
        // Escape leaves photo mode; Exit removes this handler again.
        OceanEsc.Push(this, Exit);
        if (act) Ctx.Actions?.SetActive("photo", true);
        OceanBus.Emit("photo-mode", new OceanEvents.PhotoModeInfo { On = true });
        return true;
    }
    public void Exit()
    {
        if (!active) return;
        // Stamping the exit time also debounces an immediate re-entry in Enter.
        toggled = Time.unscaledTime; toggledFrame = Time.frameCount;
        active = false;
        Ctx.SetTimeScale("photo", null);
        SetFishVisible(true);
        view?.Show(false);
        HideHud(false);
        var cam = Ctx.Camera;
        // The drone pose at exit is the start of the blend; Tick eases from it toward whatever
        // pose the camera holds on each later frame.
        if (cam) blend = new Blend { pos = cam.transform.position, rot = cam.transform.rotation, fov = cam.fieldOfView };
        OceanFreeze.Release(Ctx, "photo");
        OceanEsc.Remove(this);
        if (act) Ctx.Actions?.SetActive("photo", false);
        OceanBus.Emit("photo-mode", new OceanEvents.PhotoModeInfo { On = false });
    }
    /// <summary>
    /// Does nothing when Enter or Exit already ran this frame.
    /// </summary>
    public void Toggle() { if (toggledFrame == Time.frameCount) return; if (active) Exit(); else Enter(); }
    /// <summary>
    /// Only sets a flag; the shot is taken on the next Tick and dropped if the mode is not active
    /// by then.
    /// </summary>
    public void Shoot() => shootReq = true;
    public void ToggleHide() { hideFish = !hideFish; }

    // --- API surface -----------------------------------------------------
    public void Aim(Vector3 target, Vector3? from = null, float? fovDeg = null)
    {
        // A position given here skips the range clamp until the next Tick, which pulls it back
        // within Range of the diver.
        if (from != null) pos = from.Value;
        var d = (target - pos).normalized;
        yaw = Mathf.Atan2(d.x, d.z);
        pitch = Mathf.Asin(Mathf.Clamp(d.y, -1f, 1f));
        // Setting both values skips the fov easing.
        if (fovDeg != null) fov = fovT = fovDeg.Value;
    }

    void HideHud(bool hide)
    {
        var h = Ctx.Hud;
        if (h == null || !h.Scaler) return;
        // Everything except the photo page's own layer.
        foreach (var l in new[] { OceanHudLayer.World, OceanHudLayer.Hud, OceanHudLayer.Controls })
        {
            var go = h.LayerFull(l).gameObject;
            // The previous state is recorded before hiding so it can be restored later.
            if (hide) { hudSaved[l] = go.activeSelf; go.SetActive(false); }
            else if (hudSaved.TryGetValue(l, out var was)) go.SetActive(was);
        }
        // Clearing here means a repeated show call changes nothing.
        if (!hide) hudSaved.Clear();
    }

    void SetFishVisible(bool visible)
    {
        var pt = Ctx.PlayerTransform;
        if (pt != fishRoot)                               // rebuilt rig (clone): its own renderers
        {
            // A different player transform means a new rig, so its renderers are gathered again
            // and it is taken as visible.
            fishRoot = pt; fishRenderers.Clear();
            if (pt) pt.GetComponentsInChildren(true, fishRenderers);
            fishHidden = false;
        }
        // Nothing to do when the state already matches.
        if (fishHidden == !visible) return;
        fishHidden = !visible;
        // forceRenderingOff hides the renderers while leaving their objects active.
        foreach (var r in fishRenderers) if (r) r.forceRenderingOff = !visible;
    }

    public bool FishHidden => fishHidden;

    // --- operator input (the view's pad/panel fallbacks feed these) -----
    internal void Look(float dxCss, float dyCss)
    {
        // Sensitivity scales with fov so turning slows when zoomed in: 100 px at fov 60 turns 0.45
        // rad, at fov 30 only 0.225 rad.
        float senX = .0045f * fov / 60f;
        yaw += dxCss * senX;
        // Pitch stays within ±1.45 rad, short of straight up or down.
        pitch = Mathf.Clamp(pitch - dyCss * (.0045f * fov / 60f), -1.45f, 1.45f);
    }
    internal void PinchStart(float d) => pinch = (d, fovT);
    /// <summary>
    /// The new target is start fov × start distance / current distance: spreading fingers from 100
    /// to 200 at fov 60 gives 30; the floor of 20 keeps tiny distances from blowing up.
    /// </summary>
    internal void PinchMove(float d) { if (pinch != null) fovT = Mathf.Clamp(pinch.Value.f * pinch.Value.d / Mathf.Max(20f, d), FovMin, FovMax); }
    /// <summary>
    /// Exponential per unit of scroll: a delta of 100 multiplies fovT by e^0.12 ≈ 1.13.
    /// </summary>
    internal void Wheel(float deltaCss) => fovT = Mathf.Clamp(fovT * Mathf.Exp(deltaCss * .0012f), FovMin, FovMax);

    public override void Tick(float dt)
    {
        // Retried each Tick until attempted once, since RegisterAction sets reg straight away.
        if (!reg) RegisterAction();                       // actions may register after us
        if (fallback) fallback.gameObject.SetActive(Ctx.Stage == "play");
        // Unscaled delta, so the drone moves at full speed while the simulation runs at Slow; the
        // fallback is capped at 0.05 s.
        float rdt = Ctx.RealDt > 0 ? Ctx.RealDt : Mathf.Min(Time.unscaledDeltaTime, .05f);
        var cam = Ctx.Camera;
        var inp = Ctx.Input;
        bool Held(KeyCode k) => inp.Held(k);
        // While the bestiary is open, it owns the keyboard — a stray 'p'
        // must not start a shot behind it.
        bool open = Ctx.Bestiary != null && Ctx.Bestiary.IsOpen;
        // The same-frame guard stops P from undoing a toggle already made this frame.
        if (inp != null && !open && toggledFrame != Time.frameCount && inp.Down(KeyCode.P))
            if (!active && act) { }                       // the action owns it while it's up
            else Toggle();

        // Return lerp: ease the camera back instead of cutting.
        if (blend != null && cam)
        {
            blend.t += rdt;
            // Smoothstep over 0.45 s: halfway through, k is 0.5 and s is 0.5.
            float k = Mathf.Min(1f, blend.t / .45f), s = k * k * (3f - 2f * k);
            var t = cam.transform;
            t.SetPositionAndRotation(Vector3.Lerp(blend.pos, t.position, s),
                Quaternion.Slerp(blend.rot, t.rotation, s));
            // fov goes from the drone's exit value back to the fov recorded at entry.
            cam.fieldOfView = blend.fov + (fov0 - blend.fov) * s;
            if (k >= 1) blend = null;
        }
        view?.Tick(rdt);                                  // flash/settle timers in unscaled time

        // The blend and the view timers above still run after exit; everything below needs an
        // active session.
        if (!active) return;
        if (Ctx.Stage != "play" || Ctx.Player == null || !Ctx.Player.Transform) { Exit(); return; }

        // Joystick y maps to forward with its sign flipped and x maps to strafe; keys add on top,
        // so a combined axis can reach 2.
        float mx = -joy.y, my = joy.x, dy = 0f;
        if (inp != null && !open)
        {
            mx += (Held(KeyCode.W) || Held(KeyCode.UpArrow) ? 1 : 0) - (Held(KeyCode.S) || Held(KeyCode.DownArrow) ? 1 : 0);
            my += (Held(KeyCode.D) || Held(KeyCode.RightArrow) ? 1 : 0) - (Held(KeyCode.A) || Held(KeyCode.LeftArrow) ? 1 : 0);
            dy = (Held(KeyCode.E) || Held(KeyCode.R) ? 1 : 0) - (Held(KeyCode.Q) || Held(KeyCode.F) || Held(KeyCode.C) || Held(KeyCode.LeftShift) || Held(KeyCode.RightShift) ? 1 : 0);
            // Holding plus multiplies fovT by e^(−1.2) ≈ 0.30 per second; minus does the opposite.
            if (Held(KeyCode.Equals) || Held(KeyCode.Plus) || Held(KeyCode.KeypadPlus)) fovT = Mathf.Clamp(fovT * Mathf.Exp(-rdt * 1.2f), FovMin, FovMax);
            if (Held(KeyCode.Minus) || Held(KeyCode.KeypadMinus)) fovT = Mathf.Clamp(fovT * Mathf.Exp(rdt * 1.2f), FovMin, FovMax);
            if (inp.Down(KeyCode.H)) hideFish = !hideFish;
            if (inp.Down(KeyCode.Space)) shootReq = true;
        }
        var rot = Rotation;
        // Forward and right follow the full look rotation, so moving forward while looking up also
        // climbs; dy is straight up in world space.
        var tgt = pos + rot * Vector3.forward * (mx * Move * rdt) + rot * Vector3.right * (my * Move * rdt);
        tgt.y += dy * Move * rdt;
        // Keep within range of the diver, then pull in behind terrain: back
        // the camera off along the ray until free.
        var pp = Ctx.PlayerPos;
        var off = tgt - pp;
        // A target 15 m from the diver is pulled back to 12 m along the same direction.
        if (off.magnitude > Range) off = off.normalized * Range;
        tgt = pp + off;
        // Keeps 0.5 above the floor, which can lift the camera after the range clamp.
        tgt.y = Mathf.Max(tgt.y, Ctx.FloorFrom(tgt, tgt.y + 1f) + .5f);   // above seabed
        if (Ctx.Physics != null)
        {
            float hit = Ctx.Physics.SegCast(pp, tgt, 1);
            // SegCast gives the hit as a fraction of the diver-to-target segment; the camera stops
            // 0.06 of that segment short: a hit at 0.5 on a 10 m segment puts it 4.4 m out, and
            // Max keeps it from going behind the diver.
            if (hit < 1f) tgt = Vector3.Lerp(pp, tgt, Mathf.Max(0, hit - .06f));
        }
        pos = tgt;
        // The diver's own rig also hides inside 3 m of the camera.
        SetFishVisible(!hideFish && !(Vector3.Distance(tgt, pp) < 3f));
        view?.SetHideButton(hideFish);

        // Exponential easing at rate 10 per second: in 0.1 s about 63% of the gap closes.
        fov += (fovT - fov) * (1f - Mathf.Exp(-rdt * 10f));
        if (cam)
        {
            cam.transform.SetPositionAndRotation(pos, rot);
            if (Mathf.Abs(cam.fieldOfView - fov) > .01f) cam.fieldOfView = fov;
        }
        view?.SetZoom(Zoom);

        // Runs before refocus; TakeShot sets focusT to 0.5, so the ring waits half a second after
        // the flash.
        if (shootReq) TakeShot();

        // Refocus every 0.15 s.
        if ((focusT -= rdt) <= 0f) { focusT = .15f; Focus(); }
    }

    /// <summary>
    /// Pitch is negated because a positive Euler x tilts the view down in Unity.
    /// </summary>
    Quaternion Rotation => Quaternion.Euler(-pitch * Mathf.Rad2Deg, yaw * Mathf.Rad2Deg, 0f);
    public Vector3 DronePosition => pos;

    // --- registration ----------------------------------------------------
    void RegisterAction()
    {
        // Set first so a failed registration is not retried each Tick.
        reg = true;
        if (Ctx.Actions != null)
            try
            {
                Ctx.Actions.Add("photo", "camera", OceanText.Get("photo.action"), "P",
                    Toggle, null, 60, null);
                act = true;
                return;
            }
            catch (Exception e) { Debug.LogWarning("[photo] actions.add " + e.Message); }
        // The on-screen button is made only when there is no action bar or adding to it threw.
        if (Ctx.Hud == null || !Ctx.Hud.Scaler) return;
        OceanPhotoView.RegisterIcons();
        fallback = OceanWidgets.IconButton(Ctx.Hud.Layer(OceanHudLayer.Hud), "camera",
            44f, Toggle, OceanButtonStyle.Glass, 22f);
        fallback.name = "Photo button";
        OceanWidgets.Place(fallback.GetComponent<RectTransform>(), OceanWidgets.BottomRight, new Vector2(-120f, 84f));
    }

    // --- detection pipeline ----------------------------------------------

    // Active in the world hierarchy and not part of the diver's own rig.
    bool Shown(Transform o)
    {
        // Shown only when active, not the diver or part of the diver's rig, and under the world
        // root.
        if (!o || !o.gameObject.activeInHierarchy) return false;
        var p = Ctx.PlayerTransform;
        if (p && (o == p || o.IsChildOf(p))) return false;
        return Ctx.WorldRoot && o.IsChildOf(Ctx.WorldRoot);
    }

    float SizeOf(string id)
    {
        // The bestiary size wins, then the fallback table, then 0.5.
        var e = Ctx.Bestiary?.Entry(id);
        if (e?.Size != null) return e.Size.Value;
        return SizeFallback.TryGetValue(id, out var s) ? s : .5f;
    }

    // Model forward: runtime models face local −X.
    static Vector3 ModelForward(Transform o) => o.rotation * Vector3.left;

    List<Subject> Gather()
    {
        var list = new List<Subject>();
        var cam = Ctx.Camera.transform.position;
        // Candidates more than 220 m from the camera are dropped before scoring.
        void Add(Subject c) { if ((c.Pos - cam).sqrMagnitude < 220f * 220f) list.Add(c); }
        // Every transform already handled goes in here, even if skipped, so the world-root scan
        // below does not add it a second time.
        var seen = new HashSet<Transform>();

        // Registry creatures, the extras, the whale, the dolphin pods, file
        // models loose under the world root, the dive guards, the gulls.
        var fauna = Ctx.Fauna;
        if (fauna != null) foreach (var c in fauna.Creatures)
        {
            if (!c.o) continue;
            seen.Add(c.o);
            bool school = c.kind == "school";
            // Schools map by object name to their file kind; others by kind.
            string k = school ? (Files.TryGetValue(c.o.name, out var sfile) ? sfile : null)
                              : (Kinds.Contains(c.kind) ? c.kind : null);
            if (k == null || !Shown(c.o)) continue;
            var hull = c.o.position;
            if (Cy.TryGetValue(k, out var lift)) hull.y += lift;
            Add(new Subject { Id = k, O = c.o, Pos = hull, Fwd = ModelForward(c.o) });
        }
        foreach (var e in extras)
        {
            if (!e.O) continue;
            seen.Add(e.O);
            if (!Shown(e.O)) continue;
            var hull = e.O.position;
            if (Cy.TryGetValue(e.Id, out var lift)) hull.y += lift;
            Add(new Subject { Id = e.Id, O = e.O, Pos = hull, Fwd = ModelForward(e.O) });
        }

        var whale = Ctx.Whale;
        if (whale != null && whale.Root && Shown(whale.Root))
        {
            seen.Add(whale.Root);
            // The whale reports its own position, forward, state and singing flag instead of using
            // transform values.
            Add(new Subject { Id = "barry", O = whale.Root, Pos = whale.Position, Fwd = whale.Forward, State = whale.State, Singing = whale.Singing });
        }
        var pods = Ctx.Dolphins;
        if (pods != null) foreach (var pod in pods.Pods) foreach (var m in pod.members)
        {
            if (!m.o) continue;
            seen.Add(m.o);
            if (Shown(m.o))
                Add(new Subject { Id = "dolphin", O = m.o, Pos = m.o.position, Fwd = ModelForward(m.o), State = m.state, Air = m.air });
        }
        var wr = Ctx.WorldRoot;
        if (wr) for (int i = 0; i < wr.childCount; i++)
        {
            var c = wr.GetChild(i);
            if (seen.Contains(c)) continue;
            if (Files.TryGetValue(c.name, out var id) && Shown(c))
                Add(new Subject { Id = id, O = c, Pos = c.position, Fwd = ModelForward(c) });
        }
        var divers = Ctx.Divers;
        if (divers != null) foreach (var d in divers.List)   // the dive guards
            Add(new Subject { Id = "guard", Pos = d.Position, State = d.State });
        var gulls = wr ? wr.Find("Surface gulls") : null;     // the surface flocks
        if (gulls && gulls.gameObject.activeInHierarchy) for (int i = 0; i < gulls.childCount; i++)
        {
            var f = gulls.GetChild(i);
            // Only flock children that are themselves active count.
            if (!f.gameObject.activeSelf) continue;
            Add(new Subject { Id = "gull", Pos = f.position, Fwd = ModelForward(f) });
        }
        return list;
    }

    // The named behaviours: (key, label). Null ⇒ none.
    (string, string)? Special(Subject c, float facing)
    {
        switch (c.Id)
        {
            case "barry":
                // Singing comes before breach and spout when several would apply.
                return (c.Singing || c.State == "sing") ? ("sing", OceanText.Get("photo.beh.sing"))
                     : c.State == "breach" ? ("breach", OceanText.Get("photo.beh.breach"))
                     : c.State == "spout" ? ("spout", OceanText.Get("photo.beh.spout"))
                     : null;
            case "dolphin":
                // Needs the jump state, plus either the airborne flag or a height above the
                // threshold.
                return c.State == "jump" && (c.Air || c.Pos.y > 31f + 6.7f)
                    ? ("jump", OceanText.Get("photo.beh.jump")) : null;
            case "octopus":
                // Facing is the dot product from Score: above −0.2 means the octopus is not turned
                // clearly away.
                return facing > -.2f ? ("car", OceanText.Get("photo.beh.car")) : null;
            case "angler":
                return facing > .25f ? ("lure", OceanText.Get("photo.beh.lure")) : null;
            case "guard":
                // Matches by substring in the guard's state text.
                return c.State != null && (c.State.Contains("suspicious") || c.State.Contains("chase") || c.State.Contains("aim"))
                    ? ("alert", OceanText.Get("photo.beh.alert")) : null;
            case "otter":
                return c.Pos.y > 31f + 5.5f ? ("float", OceanText.Get("photo.beh.float")) : null;
            case "flyingfish":
                return c.Pos.y > 31f + 6.8f ? ("fly", OceanText.Get("photo.beh.fly")) : null;
            case "glowjelly" or "jelly":
                // Glows in low daylight or below −7 in y, whatever the hour.
                return Ctx.DaylightTrue < .35f || c.Pos.y < -7f ? ("glow", OceanText.Get("photo.beh.glow")) : null;
            default:
                return null;
        }
    }

    static float Sstep(float a, float b, float x)
    {
        // Clamped smoothstep: 0 at or below a, 1 at or above b, 0.5 at the midpoint.
        float k = Mathf.Clamp01((x - a) / (b - a));
        return k * k * (3f - 2f * k);
    }

    Subject Score(Subject c, float r, ScoreOpts o = null)
    {
        var cam = Ctx.Camera;
        var co = cam.transform.position;
        float dist = Vector3.Distance(co, c.Pos);
        // Default limit is max(35, 16 × size): a 1.3 size gives 35 m, an 11 size gives 176 m.
        if (dist < .3f || dist > (o?.MaxD ?? Mathf.Max(35f, r * 16f))) return null;
        // Camera space looks down −z, so z above −0.2 means behind the camera or within 0.2 of it.
        if (cam.worldToCameraMatrix.MultiplyPoint(c.Pos).z > -.2f) return null;     // behind the drone
        var vp = cam.WorldToViewportPoint(c.Pos);
        float nx = vp.x * 2f - 1f, ny = vp.y * 2f - 1f;
        float halfV = Mathf.Tan(cam.fieldOfView * .5f * Mathf.Deg2Rad);
        // Apparent radius as a share of the half view height: size 1.3 at 10 m with fov 60 gives
        // 1.3 / (10 × 0.577) ≈ 0.23.
        float frac = r / (dist * halfV);
        float aspect = cam.aspect;
        // The centre may lie outside the view by half the apparent size, so subjects cut by the
        // frame edge still count.
        if (Mathf.Abs(nx) > 1f + frac / aspect * .5f || Mathf.Abs(ny) > 1f + frac * .5f) return null;
        if (frac < (o?.MinFrac ?? .025f)) return null;
        if (o == null || !o.NoOcc)
            if (Ctx.Physics != null)
            {
                float hit = Ctx.Physics.SegCast(co, c.Pos, 1);
                // A hit counts only when it lands before the near side of the subject, 1.1 × size
                // short of its centre.
                if (hit < 1f && hit * dist < dist - r * 1.1f) return null;   // occluded
            }
        float facing = 1f;
        // 1 means the subject faces the camera, −1 away; subjects without a forward count as
        // facing.
        if (c.Fwd != null && o?.NoFacing != true) facing = Vector3.Dot(c.Fwd.Value.normalized, (co - c.Pos).normalized);
        float dcx = nx * aspect, dcy = ny, dc = Mathf.Sqrt(dcx * dcx + dcy * dcy), dm = dc;
        // dm is the distance to the nearest third-line crossing at (±aspect/3, ±1/3), starting
        // from the distance to the centre, so both a centred subject and a rule-of-thirds subject
        // score.
        foreach (var (sx, sy) in new[] { (1, 1), (1, -1), (-1, 1), (-1, -1) })
            dm = Mathf.Min(dm, Mathf.Sqrt(Sq(dcx - sx * aspect / 3f) + Sq(dcy - sy / 3f)));
        // Size peaks between 0.3 and 0.8 of the half height and drops when the subject overfills:
        // frac 0.175 gives 0.5, frac 1.2 gives 0.25.
        float sizeS = frac > 1.1f ? .25f : frac > .8f ? .7f : Sstep(.05f, .3f, frac);
        float centerS = 1f - Sstep(.1f, .6f, dm);
        float faceS = facing >= -.35f ? 1f : facing > -.75f ? .45f : 0f;
        // Full marks give 1.2 + 1 + 0.8 = 3.0, which is 3 stars; sizeS 0.5, centerS 0.5, faceS 1
        // give 1.9, which is 2 stars.
        float pts = sizeS * 1.2f + centerS + faceS * .8f;
        int stars = pts >= 2.3f ? 3 : pts >= 1.45f ? 2 : 1;
        var beh = (o != null && o.BehSet) ? o.Beh : Special(c, facing);
        // A behaviour adds one star, capped at 3, and one point to Pts.
        if (beh != null) stars = Mathf.Min(3, stars + 1);
        var s = c.Copy();
        s.Dist = dist; s.Dc = dc; s.Frac = frac; s.Facing = facing;
        s.SizeS = sizeS; s.CenterS = centerS; s.FaceS = faceS;
        s.Pts = pts + (beh != null ? 1 : 0);
        s.Stars = stars;
        s.BehKey = beh?.Item1; s.BehLabel = beh?.Item2;
        return s;
    }
    static float Sq(float v) => v * v;

    // --- landmark shots --------------------------------------------------
    bool GoldenHour()
    {
        if (Ctx.Sky == null) return false;
        float h = Ctx.Hour;
        // Two windows in hours; always false without a sky system.
        return (h > 5.3f && h < 7.6f) || (h > 17.4f && h < 19.9f);
    }

    OceanBestiaryEntry ById(string id) => Ctx.Bestiary?.Entry(id);

    Subject Places()
    {
        var data = Ctx.Data.WorldNode;
        var cam = Ctx.Camera;
        var p = cam.transform.position;
        bool under = Ctx.Underwater;
        Subject best = null;
        void Take(Subject by) { if (by != null && (best == null || by.Pts > best.Pts)) best = by; }
        if (under)
        {
            foreach (var d in data["districts"].Items)
            {
                var e = ById(d["id"].Str(""));
                if (e == null) continue;
                // Distance is measured flat in x and z only.
                var center = d["pos"].Pos; float rad = d["radius"].Num(0);
                // Containment only: inside the district's ring.
                float dist = Mathf.Sqrt(Sq(p.x - center.x) + Sq(p.z - center.z));
                if (dist > rad) continue;
                float floor = Ctx.FloorFrom(p, p.y);
                bool high = p.y - floor > 6f, central = dist < rad * .55f, wide = cam.fieldOfView >= 50f;
                // Central, high and wide give 1 + 1 + 0.8 + 0.4 = 3.2, which is 3 stars; central
                // alone gives 2, which is 2 stars.
                float pts = 1 + (central ? 1 : 0) + (high ? .8f : 0) + (wide ? .4f : 0);
                Take(new Subject { Id = e.Id, Place = true, Pos = p, Dist = 0, Dc = 1,
                    Pts = pts, Stars = pts >= 2.9f ? 3 : pts >= 1.9f ? 2 : 1,
                    SizeS = high ? 1f : .3f, CenterS = central ? 1f : .3f, FaceS = wide ? 1f : .5f });
            }
            // Underwater, only districts count; no containing district gives null.
            return best;
        }
        // Surface sites score like an animal with a wider range, plus the
        // land once its finale is under way, and a golden-hour behaviour
        // for every site.
        var surfaced = new List<(string, Vector3)>();
        foreach (var s in data["surfaceSites"].Items)
            surfaced.Add((s["id"].Str(""), OceanCoords.FromWeb(s["pos"][0].Num(0), 44f, s["pos"][2].Num(0))));
        OceanNode land = default;
        foreach (var s in data["storySites"].Items) if (s["id"].Str("") == "land") land = s;
        var lq = Ctx.Quests?.State("land-finale");
        // The land joins the sites only when its node exists and the finale is done or its quest
        // has left "available".
        if (land.IsObject && ((Ctx.Story != null && Ctx.Story.FinaleDone) || (lq != null && lq != "available")))
            surfaced.Add(("land", OceanCoords.FromWeb(land["pos"][0].Num(0), 58f, land["pos"][2].Num(0))));
        bool golden = GoldenHour();
        foreach (var (id, sp) in surfaced)
        {
            var e = ById(id);
            if (e == null) continue;
            // Sites without a size use 40; the forced behaviour is golden within the hour windows
            // and none otherwise, in which case no star is added.
            Take(Score(new Subject { Id = e.Id, Pos = sp, Place = true }, e.Size ?? 40f,
                new ScoreOpts { MaxD = e.Id == "land" ? 700 : 420, MinFrac = .03f, NoFacing = true, NoOcc = true, BehSet = true,
                    Beh = golden ? ("golden", OceanText.Get("photo.beh.golden")) : null }));
        }
        return best;
    }

    // The detector: one pure pass, animals first — the most central and
    // biggest wins — then the places.
    public Subject Detect()
    {
        if (!Ctx.Camera) return null;
        Subject best = null;
        float bestD = float.PositiveInfinity;
        foreach (var raw in Gather())
        {
            var s = Score(raw, SizeOf(raw.Id),
                MaxDistance.TryGetValue(raw.Id, out var mx) ? new ScoreOpts { MaxD = mx } : null);
            if (s == null) continue;
            // A candidate with Dc 0.2 and full size (−0.15) beats one with Dc 0.1 and size 0.3
            // (−0.005).
            float dApp = s.Dc - .35f * s.SizeS;           // "visible and BIG" eases the tie
            if (dApp < bestD) { bestD = dApp; best = s; }
        }
        // Landmarks are tried only when no animal passes Score.
        return best ?? Places();
    }

    // Single source for the tip: the weakest axis, or a special's own tip
    // when every axis is fine but the shot still falls short.
    static string TipFor(Subject s)
    {
        if (s == null) return "";
        if (s.Place)
            return s.Stars >= 3 ? "" : OceanText.Get(s.SizeS < 1 ? "photo.tip.higher" : s.CenterS < 1 ? "photo.tip.heart" : "photo.tip.golden");
        if (s.Stars >= 3) return "";
        var axis = "size"; var m = s.SizeS;
        if (s.CenterS < m) { axis = "center"; m = s.CenterS; }
        if (s.FaceS < m) { axis = "facing"; m = s.FaceS; }
        // When even the weakest axis is above 0.75, only the ids listed in SpecialTip get a tip;
        // the rest get "".
        if (m > .75f) return SpecialTip.Contains(s.Id) ? OceanText.Get("photo.special." + s.Id) : "";
        // A weak size with frac above 0.8 means too close, so the tip says to back off; otherwise
        // it says to get closer.
        if (axis == "size") return OceanText.Get(s.Frac > .8f ? "photo.tip.far" : "photo.tip.closer");
        if (axis == "center") return OceanText.Get("photo.tip.center");
        return OceanText.Get("photo.tip.facing");
    }

    void TakeShot()
    {
        shootReq = false;
        // A request can still be pending after Exit; it is dropped here.
        if (!active) return;                              // stale posted key after exit
        float now = Time.unscaledTime;
        // Shots closer than 0.45 s apart are ignored.
        if (now - lastShot < .45f) return;
        lastShot = now;

        // Detection runs before the capture, on the same camera pose the capture renders.
        var s = Detect();
        byte[] jpg = null;
        // A failed capture leaves jpg null, and the shot is still graded and recorded.
        try { jpg = Capture(); }
        catch (Exception e) { Debug.LogWarning("[photo] capture failed " + e.Message); }
        // A null key forces the label to refresh once focusing runs again half a second later.
        focusKey = null; focusT = .5f;
        view?.Flash();
        OceanBus.Emit("photo-shutter", new OceanEvents.PhotoShutterInfo());

        var e0 = s != null ? ById(s.Id) : null;
        // With no subject, no entry or no bestiary, only the "none" page is shown; nothing is
        // recorded and Last is cleared.
        if (s == null || e0 == null || Ctx.Bestiary == null)
        {
            var none = new OceanPhotoShot { Jpeg = jpg };
            view?.ShowResult(none, null, OceanText.Get("photo.none.name"), "", OceanText.Get("photo.none.tip"));
            Last = null;
            return;
        }

        var shot = new OceanPhotoShot { Id = s.Id, Stars = s.Stars, Score = s.Pts, Jpeg = jpg,
            Beh = s.BehKey, T = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        var r = Ctx.Bestiary.Record(shot);
        var best = Ctx.Bestiary.Best(s.Id);
        // Shown frame = this moment's thumb when this attempt is the
        // slot's best, else the stored best.
        var disp = best != null && best.Jpeg != jpg ? best : shot;
        Last = new LastShot { Id = e0.Id, Stars = s.Stars, Beh = s.BehKey, Shot = disp, IsNew = r.IsNew, IsBest = r.IsBest };
        string tag = r.IsNew ? OceanText.Get("photo.tag.new") : r.IsBest ? OceanText.Get("photo.tag.best") : null;
        // The page title carries the behaviour.
        string title = s.BehLabel != null ? OceanText.Get("photo.nameBeh", e0.Name, s.BehLabel) : e0.Name;
        string tip = TipFor(s);
        // An empty tip becomes the "added" text for a first record or the "great" text otherwise.
        if (tip == "") tip = OceanText.Get(r.IsNew ? "photo.tip.added" : "photo.tip.great");
        view?.ShowResult(disp, tag, title, OceanBestiary.StarStr(s.Stars), tip);
        OceanBus.Emit("photo", new OceanEvents.PhotoInfo { Id = e0.Id, Quality = s.Stars,
            Stars = s.Stars, Behaviour = s.BehKey, IsNew = r.IsNew, IsBest = r.IsBest, Place = s.Place });
        // A first record of a kind also raises "photo-new" after "photo".
        if (r.IsNew) OceanBus.Emit("photo-new", new OceanEvents.PhotoNewInfo { Id = e0.Id });
    }

    // The JPEG thumb: the drone camera's own frame, scaled to Thumb on the
    // long side, encoded in gamma space, baked to alpha 1.
    byte[] Capture()
    {
        var cam = Ctx.Camera;
        int fullW = Mathf.Max(1, cam.pixelWidth), fullH = Mathf.Max(1, cam.pixelHeight);
        // A 1920×1080 camera gives a scale of 320/1920 and a 320×180 thumb.
        float sc = Thumb / (float)Mathf.Max(fullW, fullH);
        int w = Mathf.Max(1, Mathf.RoundToInt(fullW * sc)), h = Mathf.Max(1, Mathf.RoundToInt(fullH * sc));
        // A half-float linear target: read back linear, encoded to gamma below.
        var rtex = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
        // The camera target and active render texture are saved here and restored in finally, even
        // when rendering throws.
        var prev = cam.targetTexture;
        var ac = RenderTexture.active;
        Texture2D tex = null, opaque = null;
        try
        {
            cam.targetTexture = rtex;
            // Renders this frame on demand into the temporary target.
            cam.Render();
            RenderTexture.active = rtex;
            tex = new Texture2D(w, h, TextureFormat.RGBAHalf, false, true);
            // ReadPixels copies from RenderTexture.active, which is why rtex is made active first.
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            tex.Apply(false);
            var px = tex.GetPixels();
            var enc = new Color32[px.Length];
            // Conversion to gamma is needed only when the project renders in linear space.
            bool gammaTarget = QualitySettings.activeColorSpace == ColorSpace.Linear;
            for (int i = 0; i < px.Length; i++)
            {
                var q = px[i];
                // Half-float values can pass 1, so each channel is clamped; alpha is fixed at 1.
                enc[i] = gammaTarget
                    ? new Color(Mathf.LinearToGammaSpace(Mathf.Clamp01(q.r)), Mathf.LinearToGammaSpace(Mathf.Clamp01(q.g)), Mathf.LinearToGammaSpace(Mathf.Clamp01(q.b)), 1)
                    : new Color(Mathf.Clamp01(q.r), Mathf.Clamp01(q.g), Mathf.Clamp01(q.b), 1);
            }
            opaque = new Texture2D(w, h, TextureFormat.RGB24, false);
            opaque.SetPixels32(enc);
            opaque.Apply(false);
            // JPEG quality 72.
            return ImageConversion.EncodeToJPG(opaque, 72);
        }
        finally
        {
            cam.targetTexture = prev;
            RenderTexture.active = ac;
            RenderTexture.ReleaseTemporary(rtex);
            if (tex) UnityEngine.Object.Destroy(tex);
            if (opaque) UnityEngine.Object.Destroy(opaque);
        }
    }

    // Live ring + readout from the same detector (0.15 s); labels only
    // change when the key does.
    void Focus()
    {
        var s = Detect();
        var entry = s != null ? ById(s.Id) : null;
        // Animals ring only when close to the centre (Dc below 0.5); a place rings whenever it has
        // an entry.
        bool focused = entry != null && !s.Place && s.Dc < .5f;
        view?.SetRing(focused || (entry != null && s.Place), s?.BehKey != null);
        // Rounded distance is part of the key, so the label changes once per metre.
        string key = entry != null ? s.Id + s.Stars + s.BehKey + Mathf.RoundToInt(s.Dist) : "";
        if (focusKey == key) return;
        focusKey = key;
        if (entry == null) { view?.SetLabel("", "", ""); return; }
        // The name stays hidden until the bestiary has the kind.
        string name = Ctx.Bestiary.Has(s.Id) ? entry.Name : OceanText.Get("photo.unknown");
        if (!s.Place) name = OceanText.Get("photo.nameDist", name, Mathf.RoundToInt(s.Dist));
        view?.SetLabel(name, OceanBestiary.StarStr(s.Stars), s.BehLabel != null ? OceanText.Get("photo.behMark", s.BehLabel) : "");
    }

    /// <summary>
    /// With last set, opens the bestiary at the last shot's kind; otherwise with no kind chosen.
    /// </summary>
    internal void OpenBook(bool last) => Ctx.Bestiary?.Open(last ? Last?.Id : null);
}
}
