/*
 * Rebuilds a ship's serialized pivot skeleton under every LOD root at Awake, splits or reparents
 * mesh parts onto those pivots, then poses the pivots each LateUpdate from sampled animation
 * tracks and live flight state. Build fills three lookups that every sampling and Set helper reads
 * afterwards: pivot rest poses by name, tracks by clip/node/kind, and created transforms by pivot
 * name. Nothing animates until Build has finished and set Built. Throttle, boost and cruise come
 * from FlightShip unless forceOpen is 0 or above, and firing reaches the animator through OnFired,
 * which restarts one gun's timers for LateUpdate to play out. Meshes and materials made at build
 * time are kept in fields so OnDestroy can release them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Braleno
{
    /// <summary>
    /// Steering-animated standard ship (ES-200.3c).
    ///
    /// The Blender pass produced real hinges and gun mounts parented under their own
    /// pivot empties, so this does not fake anything: it rebuilds that hierarchy in play
    /// mode and lets the source animation clips drive it.
    ///
    ///  - WARP VANES: trigger-gated. Starting a warp plays warp_open and holds its last
    ///    frame for the whole jump; stopping plays it in reverse. The tube ring spin and
    ///    the glow ramp speed up on boost.
    ///  - FORWARD GUNS: per-bolt recoil via their own source clip and a muzzle sub-mesh
    ///    that already carries the blast pose, plus a camera-facing flare.
    ///  - MAIN TURRET: clamped yaw/pitch onto gun_main_yaw/gun_main_pitch, local to the parent.
    ///  - NAV / MAST: the nav_blink clip, replayed on loop.
    ///  - IDLE: the scanner dish / radar / holo dome loop, replayed on loop.
    ///  - INTAKE: throttle-scaled rotor spin and a compensating core.
    ///
    /// Every curve arrives as sample arrays and is evaluated linearly.
    /// </summary>
    [DefaultExecutionOrder(-90)]
    public sealed class BralenoShipAnimator : MonoBehaviour
    {
        /// <summary>
        /// Rest pose of one pivot empty. Its parent names another pivot, which must come earlier in
        /// the pivots list because Build looks it up among the transforms already made for that
        /// LOD.
        /// </summary>
        [Serializable] public class Pivot
        {
            public string name;
            public string parent;            // "" = directly under the LOD root
            public Vector3 pos;
            public Quaternion rot = Quaternion.identity;
            public Vector3 scale = Vector3.one;
        }
        /// <summary>
        /// Maps a source node on one LOD onto a pivot. The tris are global triangle indices,
        /// counted across sub-meshes in the order MeshCut uses.
        /// </summary>
        [Serializable] public class Part
        {
            public int lod;
            public string source;            // node name in the LOD's own hierarchy
            public string pivot;             // exporter pivot empty it hangs under
            public int[] tris;               // triangles retained; null/empty = whole node
        }
        /// <summary>
        /// Extra mesh hung directly under a pivot on every LOD where that pivot was built; glow 0
        /// keeps its own materials.
        /// </summary>
        [Serializable] public class Graft
        {
            public string pivot;
            public Mesh mesh;
            public Material[] materials;
            public int glow;                 // 1 = blast gradient, 2 = camera-facing flare
        }
        /// <summary>
        /// One sampled channel of a clip. Kind 0 is position and kind 2 is scale, both read from v,
        /// while kind 1 is rotation read from q. Samples sit 1/fps seconds apart.
        /// </summary>
        [Serializable] public class Track
        {
            public string clip;
            public string node;
            public int kind;
            public float fps = 24f;
            public Vector3[] v;
            public Quaternion[] q;
        }

        public FlightShip ship;              // null => passenger prefab (no FlightShip)
        public PlayerCombat combat;
        public LODGroup lodGroup;
        public Material additiveTemplate;
        public Texture2D flareTexture;
        public string source;
        /// <summary>
        /// Index d of this list is LOD level d, matching Part.lod and the LODGroup refresh.
        /// </summary>
        public List<Transform> lodRoots = new List<Transform>();
        public List<Pivot> pivots = new List<Pivot>();
        public List<Part> parts = new List<Part>();
        public List<Graft> grafts = new List<Graft>();
        public List<Track> tracks = new List<Track>();

        [Header("Настройка")]
        public float openRate = 1.6f;        // warp_open plays over its length / this rate
        /// <summary>
        /// Speeds up playback of the recoil window: 2 plays it in half its clip time.
        /// </summary>
        public float recoilRate = 2f;
        public float flashScale = 2.2f;
        public float flareSize = 2.4f;       // camera flare diameter as a multiple of the muzzle bulb
        public float plumeFade = 1.6f;       // plume vertex-colour gradient exponent
        public float turretYawRate = 35f;
        public float turretPitchRate = 20f;
        /// <summary>
        /// Farthest distance at which AimPoint picks a pirate when there is no override or assist
        /// target.
        /// </summary>
        public float turretRange = 2600f;
        /// <summary>
        /// Outputs, not settings: PlumeGradient raises them from -1 to the largest weight seen near
        /// the nozzle and near the tip.
        /// </summary>
        public float plumeBase = -1f;
        public float plumeTip = -1f;

        [Header("Внешнее управление (ES-200.4: гиперлуп, пассажирский префаб — без FlightShip)")]
        public float forceOpen = -1f;        // -1 = read ship; 0..1 = warp open fraction
        /// <summary>
        /// Read only while forceOpen is 0 or above, where they replace ship.boostLevel and
        /// ship.thrustLevel.
        /// </summary>
        public float forceBoost, forceThrust;

        /// <summary>
        /// Seconds in the warp_open clip, recomputed in Build from the hinge track; stays 4 if that
        /// track is missing.
        /// </summary>
        public float OpenLength { get; private set; } = 4f;

        /// <summary>
        /// One transform per built LOD for each pivot name, so every Set helper writes the same
        /// pose to all LOD copies.
        /// </summary>
        readonly Dictionary<string, List<Transform>> nodes = new Dictionary<string, List<Transform>>();
        /// <summary>
        /// Pivot rest poses by name; a duplicate name keeps the later entry.
        /// </summary>
        readonly Dictionary<string, Pivot> rest = new Dictionary<string, Pivot>();
        /// <summary>
        /// Keyed by clip, node and kind, so one node can carry separate position, rotation and
        /// scale tracks in the same clip.
        /// </summary>
        readonly Dictionary<(string, string, int), Track> trackMap = new Dictionary<(string, string, int), Track>();
        /// <summary>
        /// Accumulated spin of the three tube rings in degrees, wrapped to 0..360.
        /// </summary>
        readonly float[] ringAngle = new float[3];
        /// <summary>
        /// Measured from the clips in Build; up remains when no usable sample exists.
        /// </summary>
        Vector3 ringAxis = Vector3.up, rotorAxis = Vector3.up;
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");

        public static readonly Color PlumeColor = new Color(0.45f, 0.85f, 1.6f);   // #73D9FF
        public static readonly Color FlashColor = new Color(0.55f, 0.95f, 2.1f);   // muzzle bulb + flare

        /// <summary>
        /// Index 0 and 1 of every per-gun array follow this order; rightGun decides which one a
        /// right-side shot means.
        /// </summary>
        static readonly string[] Guns = { "heavy_1", "heavy_-1" };
        /// <summary>
        /// Seconds since each gun fired. 99 starts both far past the recoil and flash windows, so
        /// nothing plays until OnFired sets them to 0.
        /// </summary>
        readonly float[] recoilT = { 99f, 99f }, flashT = { 99f, 99f };
        readonly Transform[] flare = new Transform[2];
        Material plumeMat, flashMat;
        Mesh plumeMesh, flareQuad;
        readonly Dictionary<Mesh, Mesh> plumeMeshes = new Dictionary<Mesh, Mesh>();   // each plume graft's own gradient copy
        /// <summary>
        /// Meshes made by MeshCut, held so OnDestroy can free them.
        /// </summary>
        readonly List<Mesh> cutMeshes = new List<Mesh>();
        float flareDiameter = 1f;
        /// <summary>
        /// Fixed seed, so flare roll and size jitter repeat the same sequence each time the
        /// component is created.
        /// </summary>
        System.Random flareRnd = new System.Random(4113);
        public float[] FlareRolls { get; } = new float[2];
        float rotorAngle;
        /// <summary>
        /// 0 when heavy_1 is the right-hand gun, 1 after Start finds it on the left.
        /// </summary>
        int rightGun = 0;

        /// <summary>
        /// Clip-time seconds: where the barrel first leaves rest, where it settles back, and where
        /// the muzzle scale drops to 0.01 or below.
        /// </summary>
        float kickTime, kickEnd, flashEnd;
        /// <summary>
        /// Loop clocks, wrapped by Mathf.Repeat at sample time rather than stored wrapped.
        /// </summary>
        public float cruiseTime, idleTime, navTime;

        public bool Built { get; private set; }
        /// <summary>
        /// Example: openTime 1 with OpenLength 4 gives 0.25; a zero OpenLength reads as closed.
        /// </summary>
        public float Open01 => OpenLength > 0 ? Mathf.Clamp01(openTime / OpenLength) : 0f;
        public float WarpLevel => Open01;

        [Header("Состояние")]
        public float openTime;
        public float turretYaw, turretPitch;
        public float yawMin, yawMax, pitchMin, pitchMax;
        /// <summary>
        /// Build and runtime counters for inspection; nothing here reads them back.
        /// </summary>
        public int recoils, splitMeshes, builtParts, builtGrafts, flareFrames;
        public int PivotCount => pivots.Count;
        public string buildError;

        void Awake()
        {
            // Missing references come from the same object; ship may stay null, which LateUpdate
            // treats as no flight input.
            if (!ship) ship = GetComponent<FlightShip>();
            if (!combat) combat = GetComponent<PlayerCombat>();
            // Any exception is stored in buildError and logged; Built then stays false and
            // LateUpdate does nothing for this ship.
            try { Build(); }
            catch (Exception ex) { buildError = ex.Message; Debug.LogError("BRALENO_SHIP_ANIM_BUILD_FAIL " + ex); }
        }

        void Build()
        {
            // The lookups fill before the guard below, so Rest and Get still answer when there is
            // no rig to build.
            foreach (var p in pivots) rest[p.name] = p;
            foreach (var t in tracks) trackMap[(t.clip, t.node, t.kind)] = t;

            if (pivots.Count == 0 || lodRoots.Count == 0) { buildError = "no rig data"; return; }

            // Each ship gets its own material copies, so the plume colour set every frame does not
            // change the template.
            if (additiveTemplate)
            {
                plumeMat = new Material(additiveTemplate) { name = "warp_plume (ship)" };
                flashMat = new Material(additiveTemplate) { name = "muzzle_flash (ship)" };
                plumeMat.SetColor(BaseColor, Color.black);
                flashMat.SetColor(BaseColor, FlashColor);
                if (flareTexture) flashMat.SetTexture(BaseMapId, flareTexture);
            }
            // One gradient copy per distinct plume mesh. The first one also sets plumeMesh, which
            // later only chooses the plume brightness formula.
            foreach (var g in grafts)
                if (g.glow == 1 && g.mesh && !plumeMeshes.ContainsKey(g.mesh))
                { plumeMeshes[g.mesh] = PlumeGradient(g.mesh); if (!plumeMesh) plumeMesh = plumeMeshes[g.mesh]; }
            // Flares need both the texture and the additive material. The first glow-2 mesh sets
            // the base diameter: extents (0.2, 0.3, 0.25) give 0.6.
            if (flareTexture && flashMat)
            {
                foreach (var g in grafts) if (g.glow == 2 && g.mesh)
                {
                    var e = g.mesh.bounds.extents; flareDiameter = 2f * Mathf.Max(e.x, e.y, e.z); break;
                }
                flareQuad = Quad();
                // One quad per gun, parented to the ship root and kept inactive until Flare turns
                // it on.
                for (int i = 0; i < 2; ++i)
                {
                    var f = new GameObject("muzzle_flare " + Guns[i]);
                    f.transform.SetParent(transform, false);
                    f.AddComponent<MeshFilter>().sharedMesh = flareQuad;
                    var mr = f.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = flashMat; mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
                    f.SetActive(false);
                    flare[i] = f.transform;
                }
            }

            // Each LOD root gets a full, independent copy of the skeleton; a null root is skipped
            // and adds no entries.
            for (int d = 0; d < lodRoots.Count; ++d)
            {
                var root = lodRoots[d];
                if (!root) continue;

                // Rebuild the full pivot skeleton on every LOD.
                var mk = new Dictionary<string, Transform>();
                foreach (var p in pivots)
                {
                    var go = new GameObject(p.name);
                    // A parent name not yet built throws here, which Awake catches and reports.
                    var par = string.IsNullOrEmpty(p.parent) ? root : mk[p.parent];
                    go.transform.SetParent(par, false);
                    go.transform.localPosition = p.pos;
                    go.transform.localRotation = p.rot;
                    go.transform.localScale = p.scale;
                    mk[p.name] = go.transform;
                    if (!nodes.TryGetValue(p.name, out var list)) nodes[p.name] = list = new List<Transform>();
                    list.Add(go.transform);
                }

                // Parts for this LOD are grouped by source node, so each source mesh is cut once
                // for all its parts.
                var bySource = new Dictionary<string, List<Part>>();
                foreach (var part in parts)
                {
                    if (part.lod != d) continue;
                    if (!bySource.TryGetValue(part.source, out var l)) bySource[part.source] = l = new List<Part>();
                    l.Add(part);
                }

                foreach (var kv in bySource)
                {
                    var src = root.Find(kv.Key);
                    if (!src) { Debug.LogWarning($"BRALENO_SHIP_ANIM_NOTE lod{d}: no node {kv.Key}"); continue; }

                    // A part retaining its whole source node is a plain reparent.
                    var whole = kv.Value.Find(p => p.tris == null || p.tris.Length == 0);
                    // worldPositionStays keeps the node's world placement under the pivot. Any
                    // other parts naming this source are ignored.
                    if (whole != null) { src.SetParent(mk[whole.pivot], true); ++builtParts; continue; }

                    var mf = src.GetComponent<MeshFilter>();
                    var mr = src.GetComponent<MeshRenderer>();
                    if (!mf || !mf.sharedMesh || !mr) continue;
                    var mesh = mf.sharedMesh;
                    // MeshCut has to read triangles and vertex data on the CPU; unreadable meshes
                    // are left as they are.
                    if (!mesh.isReadable) { Debug.LogWarning("BRALENO_SHIP_ANIM_NOTE mesh not readable: " + mesh.name); continue; }
                    var cut = new MeshCut(mesh);
                    var claimed = new bool[cut.TriCount];

                    // A triangle claimed by two parts goes into both cut meshes; out-of-range
                    // indices are skipped.
                    foreach (var part in kv.Value)
                    {
                        foreach (var t in part.tris) if (t >= 0 && t < claimed.Length) claimed[t] = true;
                        var go = new GameObject(part.pivot + " · " + src.name);
                        // The new object copies the source node's local transform under the same
                        // parent. The later reparent keeps that world placement under the pivot.
                        go.transform.SetParent(src.parent, false);
                        go.transform.localPosition = src.localPosition;
                        go.transform.localRotation = src.localRotation;
                        go.transform.localScale = src.localScale;
                        cutMeshes.Add(go.AddComponent<MeshFilter>().sharedMesh = cut.Build(part.tris, go.name));
                        var r = go.AddComponent<MeshRenderer>();
                        r.sharedMaterials = mr.sharedMaterials;
                        r.shadowCastingMode = mr.shadowCastingMode; r.receiveShadows = mr.receiveShadows;
                        go.transform.SetParent(mk[part.pivot], true);
                        ++splitMeshes; ++builtParts;
                    }

                    // Unclaimed triangles stay on the source node as a new remainder mesh assigned
                    // to its filter. If none remain, its renderer is switched off instead.
                    var rest = new List<int>();
                    for (int t = 0; t < claimed.Length; ++t) if (!claimed[t]) rest.Add(t);
                    if (rest.Count == 0) mr.enabled = false;
                    else cutMeshes.Add(mf.sharedMesh = cut.Build(rest.ToArray(), mesh.name + " (rest)"));
                }

                foreach (var g in grafts)
                {
                    // A graft whose pivot was not built on this LOD is skipped.
                    if (!g.mesh || !mk.TryGetValue(g.pivot, out var piv)) continue;
                    // Flares are a camera-facing quad placed per frame; the bare graft
                    // is not needed when that quad exists.
                    if (g.glow == 2 && flare[0]) continue;
                    var go = new GameObject(g.pivot + " · graft");
                    go.transform.SetParent(piv, false);
                    go.AddComponent<MeshFilter>().sharedMesh =
                        (g.glow == 1 && plumeMeshes.TryGetValue(g.mesh, out var gradient) && gradient) ? gradient : g.mesh;
                    var mr = go.AddComponent<MeshRenderer>();
                    // Glow meshes must use the additive materials, else lit shading
                    // paints a grey panel over the tube/flash.
                    if (g.glow == 1 && plumeMat) mr.sharedMaterial = plumeMat;
                    else if (g.glow == 2 && flashMat) mr.sharedMaterial = flashMat;
                    else mr.sharedMaterials = g.materials;
                    // Glow grafts never cast shadows.
                    if (g.glow != 0) mr.shadowCastingMode = ShadowCastingMode.Off;
                    ++builtGrafts;
                }
            }

            // Everything now lives under a pivot or its new graft children; refresh the LOD
            // renderer lists so culling follows the moving geometry.
            if (lodGroup)
            {
                // Renderers are gathered including inactive ones; LOD entries past the end of
                // lodRoots, or with a null root, keep their old lists.
                var lods = lodGroup.GetLODs();
                for (int d = 0; d < lods.Length && d < lodRoots.Count; ++d)
                    if (lodRoots[d]) lods[d].renderers = lodRoots[d].GetComponentsInChildren<Renderer>(true);
                lodGroup.SetLODs(lods);
            }

            // Clip-derived constants.
            var warpOpen = Get("warp_open", "warp_vane_0_hinge", 1);
            // Example: 97 hinge samples at 24 fps give (97-1)/24 = 4 s, which openRate 1.6 plays
            // in 2.5 s.
            if (warpOpen != null) OpenLength = (Frames(warpOpen) - 1) / warpOpen.fps;
            ringAxis = AxisOf(Get("warp_cruise", "warp_ring_0", 1), "warp_ring_0", Vector3.up);
            rotorAxis = AxisOf(Get("intake_ramp", "intake_rotor_R", 1), "intake_rotor_R", Vector3.up);

            // Limits are the extreme angles the tracking clip reaches. Without it, yaw falls back
            // to ±40 degrees and pitch to -6..14.
            Limits(Get("turret_main_track", "gun_main_yaw", 1), "gun_main_yaw", true, ref yawMin, ref yawMax);
            Limits(Get("turret_main_track", "gun_main_pitch", 1), "gun_main_pitch", false, ref pitchMin, ref pitchMax);

            // Both guns reuse heavy_1's recoil and muzzle tracks; only timing constants are
            // derived here.
            var recoil = Get("turret_side_fire", "heavy_1_recoil", 0);
            if (recoil != null)
            {
                // Locate the pull from keyframe identity, not by skipping a fixed lead-in.
                int start = 1;
                while (start < recoil.v.Length && (recoil.v[start] - recoil.v[0]).sqrMagnitude < 0.01f) ++start;
                int end = start + 1;
                while (end < recoil.v.Length && (recoil.v[end] - recoil.v[0]).sqrMagnitude > 1e-6f) ++end;
                kickTime = start / recoil.fps;
                // Clamped to the last sample when the barrel never returns within 0.001 of where
                // it began.
                kickEnd = Mathf.Min(end, recoil.v.Length - 1) / recoil.fps;
                var muzzle = Get("turret_side_fire", "heavy_1_muzzle", 2);
                int me = start;
                // The flash ends at the first muzzle sample from the pull onward with x scale 0.01
                // or less, timed at the recoil track's fps. Without a muzzle track, flashEnd
                // equals kickTime and no flash window exists.
                if (muzzle != null) while (me < muzzle.v.Length && muzzle.v[me].x > 0.01f) ++me;
                flashEnd = me / recoil.fps;
            }
            Built = true;
        }

        void Start()
        {
            // Swap the gun sides when heavy_1 sits on the left of the ship.
            var m = First("heavy_1_muzzle");
            // Runs after Build has made the pivots. A muzzle at negative x in the ship root's
            // space counts as left.
            if (m && transform.InverseTransformPoint(m.position).x < 0f) rightGun = 1;
        }

        // ---- queries & fire hook ------------------------------------

        public List<Transform> Nodes(string name) => nodes.TryGetValue(name, out var l) ? l : null;

        /// <summary>
        /// Returns the copy from the lowest built LOD, since Build adds copies in LOD order.
        /// </summary>
        public Transform First(string name)
        {
            var l = Nodes(name);
            return l != null && l.Count > 0 ? l[0] : null;
        }

        /// <summary>
        /// False when the muzzle pivot is missing or inactive in the hierarchy.
        /// </summary>
        public bool TryMuzzle(bool right, out Vector3 pos)
        {
            pos = default;
            var m = First(Guns[right ? rightGun : 1 - rightGun] + "_muzzle");
            if (!m || !m.gameObject.activeInHierarchy) return false;
            // Muzzle point in its rest pose, relative to the barrel's parent.
            var barrel = m.parent;
            var bp = Rest(barrel.name);
            // Composes the barrel's rest position and rotation with the muzzle's rest position, so
            // a barrel mid-recoil does not shift the reported point.
            pos = barrel.parent.TransformPoint(bp.pos + bp.rot * Rest(m.name).pos);
            return true;
        }

        public void OnFired(bool right)
        {
            // Maps the side through rightGun exactly as TryMuzzle does, so recoil plays on the
            // barrel whose muzzle was reported.
            int g = right ? rightGun : 1 - rightGun;
            recoilT[g] = 0f; flashT[g] = 0f; ++recoils;
        }

        /// <summary>
        /// Unknown names get a fresh default Pivot with zero position, identity rotation and unit
        /// scale, so callers never see null.
        /// </summary>
        public Pivot Rest(string name) => rest.TryGetValue(name, out var p) ? p : new Pivot();

        // ---- runtime -------------------------------------------------

        void LateUpdate()
        {
            if (!Built) return;
            // A paused or zero-length frame leaves every pose as it was.
            float dt = Time.deltaTime; if (dt <= 0f) return;

            float boost = ship ? ship.boostLevel : 0f;
            float thrust = ship ? ship.thrustLevel : 0f;
            // Opens fully while the ship is enabled and either boosting above 0.05 or in cruise
            // mode. A null ship stays closed unless forceOpen is set.
            float want = ship && ship.enabled && (boost > 0.05f || ship.cruiseMode) ? OpenLength : 0f;
            if (forceOpen >= 0f)
            {
                want = Mathf.Clamp01(forceOpen) * OpenLength;
                boost = forceBoost; thrust = forceThrust;
            }
            // openTime is a clip-time cursor moving toward 0 or OpenLength at openRate
            // clip-seconds per second, so closing plays the same clip backwards from wherever it
            // stands.
            openTime = Mathf.MoveTowards(openTime, want, dt * openRate);
            float warp = Open01;

            // Warp vanes: hold the end pose, scrubbing forward and back.
            for (int i = 0; i < 4; ++i)
                SetRot("warp_vane_" + i + "_hinge", SampleRot("warp_open", "warp_vane_" + i + "_hinge", openTime));

            // Tube rings rotate in opposite directions, faster as the warp opens and on boost.
            float rate = Mathf.Lerp(6f, 432f, Mathf.SmoothStep(0f, 1f, warp)) * (1f + 0.5f * boost);
            // The rate runs from 6 deg/s closed to 432 open, times 1.5 at full boost (648). Even
            // rings turn forward and odd rings backward about ringAxis on top of rest, while their
            // scale follows warp_open.
            for (int i = 0; i < 3; ++i)
            {
                string nm = "warp_ring_" + i;
                ringAngle[i] = Mathf.Repeat(ringAngle[i] + dt * rate * (i % 2 == 0 ? 1f : -1f), 360f);
                SetRotScale(nm, Rest(nm).rot * Quaternion.AngleAxis(ringAngle[i], ringAxis),
                    SampleScale("warp_open", nm, openTime));
            }

            var glow = SampleScale("warp_open", "warp_glow", openTime);
            // Fully open: layer the cruise glow loop on top, sped up by boost.
            if (warp > 0.999f)
            {
                // cruiseTime runs only while fully open and resets otherwise, so each full opening
                // starts the cruise loop from its first sample. Boost 1 runs it 1.6 times faster.
                var cruise = Get("warp_cruise", "warp_glow", 2);
                cruiseTime += dt * (1f + 0.6f * boost);
                if (cruise != null) glow = Vector3.Scale(glow, SampleScale("warp_cruise", "warp_glow", Mathf.Repeat(cruiseTime, Length(cruise))));
            }
            else cruiseTime = 0f;
            SetScale("warp_glow", glow);

            // The cruise plume carries the tube's own blast gradient; one shared
            // material per ship, brightened by the warp fraction and boost.
            if (plumeMat)
                plumeMat.SetColor(BaseColor, PlumeColor * (Mathf.SmoothStep(0f, 1f, warp) * (plumeMesh ? 0.34f + 0.3f * boost : 0.2f + 0.2f * boost)));

            // Forward guns.
            for (int g = 0; g < 2; ++g)
            {
                // recoilT advances at recoilRate and flashT in real seconds, so the two windows
                // differ in real length.
                recoilT[g] += dt * recoilRate; flashT[g] += dt;
                string barrel = Guns[g] + "_recoil", mz = Guns[g] + "_muzzle";
                var pos = Rest(barrel).pos;
                // The heavy_1 clip's offset from its own rest is added to this barrel's rest.
                // Example: a window of 0.083 clip-s at recoilRate 2 lasts about 0.042 s.
                if (kickEnd > kickTime && recoilT[g] < kickEnd - kickTime)
                    pos += SamplePos("turret_side_fire", "heavy_1_recoil", kickTime + recoilT[g]) - Rest("heavy_1_recoil").pos;
                SetPos(barrel, pos);
                // Inside the flash window the sampled scale is enlarged by flashScale; outside it
                // the muzzle returns to rest scale.
                SetScale(mz, flashT[g] < flashEnd - kickTime
                    ? SampleScale("turret_side_fire", "heavy_1_muzzle", kickTime + flashT[g]) * flashScale : Rest(mz).scale);
                // Flare reads the muzzle scale just set, so it has to come after SetScale.
                Flare(g, mz);
            }

            // Main turret: track the aim point, clamped to the clip's limits.
            float yaw = 0f, pitch = 0f;
            // Aims from the first LOD copy of the yaw pivot; all copies then receive the same
            // angles.
            var yj = First("gun_main_yaw");
            // Reset every frame. Without a target, the turret eases back toward yaw 0 and pitch 0.
            hasAim = false;
            if (yj && yj.gameObject.activeInHierarchy)
            {
                Vector3? tgt = AimPoint(yj.position);
                if (tgt != null)
                {
                    var local = yj.parent.InverseTransformDirection(tgt.Value - yj.position).normalized;
                    // Yaw is measured from the parent's -Z: a target straight along -Z gives 0,
                    // and one along -X gives atan2(1, 0) = 90 degrees.
                    yaw = Mathf.Clamp(Mathf.Atan2(-local.x, -local.z) * Mathf.Rad2Deg, yawMin, yawMax);
                    // Undoing the yaw leaves the target in the yaw-free plane, so pitch is its
                    // elevation against -Z.
                    var y = Quaternion.AngleAxis(-yaw, Vector3.up) * local;
                    pitch = Mathf.Clamp(Mathf.Atan2(y.y, -y.z) * Mathf.Rad2Deg, pitchMin, pitchMax);
                    hasAim = true;
                }
            }
            // Rate-limited: at 35 deg/s a 70-degree turn takes 2 s, and pitch eases at 20 deg/s.
            turretYaw = Mathf.MoveTowards(turretYaw, yaw, turretYawRate * dt);
            turretPitch = Mathf.MoveTowards(turretPitch, pitch, turretPitchRate * dt);
            // Angles go on top of rest rotations about local up and right, the same frame Limits
            // measured in.
            SetRot("gun_main_yaw", Rest("gun_main_yaw").rot * Quaternion.AngleAxis(turretYaw, Vector3.up));
            SetRot("gun_main_pitch", Rest("gun_main_pitch").rot * Quaternion.AngleAxis(turretPitch, Vector3.right));

            // Nav, mast and idle always run, open or closed.
            navTime += dt; idleTime += dt;
            foreach (var n in new[] { "nav_left", "nav_right", "nav_tail_1", "nav_tail_-1", "nav_mast" })
            {
                // A nav node without a nav_blink scale track keeps its current scale.
                var sc = Get("nav_blink", n, 2);
                if (sc != null) SetScale(n, SampleScale("nav_blink", n, Mathf.Repeat(navTime, Length(sc))));
            }
            var st = Get("idle", "scanner_dish", 1);
            // All three idle nodes loop on the dish rotation's length, or 3 s without that track.
            float il = st != null ? Length(st) : 3f;
            SetRot("scanner_dish", SampleRot("idle", "scanner_dish", Mathf.Repeat(idleTime, il)));
            SetRot("scanner_radar", SampleRot("idle", "scanner_radar", Mathf.Repeat(idleTime, il)));
            SetScale("dome_holo", SampleScale("idle", "dome_holo", Mathf.Repeat(idleTime, il)));

            // Intake suction.
            float spin = Mathf.Clamp01(Mathf.Max(thrust, ship ? ship.Speed / 3500f * 0.6f : 0f));
            // Spin is the larger of thrust and a speed term worth 0.6 at Speed 3500, clamped to
            // 0..1. At spin 0.6 the cores scale to 0.74 of rest and the rotors turn 388 deg/s.
            var core = Vector3.one * Mathf.Lerp(0.35f, 1f, spin);
            SetScale("intake_core_L", Vector3.Scale(Rest("intake_core_L").scale, core));
            SetScale("intake_core_R", Vector3.Scale(Rest("intake_core_R").scale, core));
            rotorAngle = Mathf.Repeat(rotorAngle + dt * Mathf.Lerp(40f, 620f, spin), 360f);
            // The two rotors turn in opposite directions about the same axis.
            SetRot("intake_rotor_L", Rest("intake_rotor_L").rot * Quaternion.AngleAxis(-rotorAngle, rotorAxis));
            SetRot("intake_rotor_R", Rest("intake_rotor_R").rot * Quaternion.AngleAxis(rotorAngle, rotorAxis));
        }

        Vector3? AimPoint(Vector3 from)
        {
            // Order of choice: aimOverride, a live assist target, then the nearest live pirate
            // within turretRange lying ahead of the ship.
            if (aimOverride != null) return aimOverride;
            if (combat && combat.assistTarget && combat.assistTarget.Alive) return combat.assistTarget.Center;
            PirateShip best = null;
            float bd = turretRange;
            var fwd = transform.forward;
            foreach (var q in CombatWorld.Pirates)
            {
                // Null, dead and Gone entries are skipped. Distance is measured from the turret,
                // not the ship root.
                if (!q || !q.Alive || q.state == PirateShip.State.Gone) continue;
                var to = q.Center - from; var d = to.magnitude;
                if (d < bd && Vector3.Dot(to, fwd) > 0f) { bd = d; best = q; }
            }
            return best ? best.Center : (Vector3?)null;
        }

        public bool hasAim;
        public Vector3? aimOverride;

        // ---- sampling ------------------------------------------------

        Track Get(string clip, string node, int kind) =>
            trackMap.TryGetValue((clip, node, kind), out var t) ? t : null;

        /// <summary>
        /// Rotation tracks count quaternions and the others count vectors; a missing array counts
        /// as zero.
        /// </summary>
        static int Frames(Track t) => t.kind == 1 ? (t.q != null ? t.q.Length : 0) : (t.v != null ? t.v.Length : 0);
        /// <summary>
        /// A one-sample track still gets 1/fps, so Mathf.Repeat never receives a zero length.
        /// </summary>
        static float Length(Track t) => Mathf.Max(1, Frames(t) - 1) / t.fps;

        static void Frame(Track t, float time, out int a, out int b, out float f)
        {
            // Example at 24 fps over 10 samples: time 0.1 gives x 2.4, so a=2, b=3, f=0.4. Time
            // 0.5 clamps x to 9 and holds the last sample, which is how the vanes hold their open
            // pose.
            int n = Frames(t);
            float x = Mathf.Clamp(time * t.fps, 0f, n - 1);
            a = Mathf.FloorToInt(x); b = Mathf.Min(a + 1, n - 1); f = x - a;
        }

        Vector3 SamplePos(string clip, string node, float time)
        {
            // A missing track returns the rest value, so nodes with no clip data stay at rest.
            var t = Get(clip, node, 0); if (t == null) return Rest(node).pos;
            Frame(t, time, out int a, out int b, out float f);
            return Vector3.Lerp(t.v[a], t.v[b], f);
        }

        Vector3 SampleScale(string clip, string node, float time)
        {
            var t = Get(clip, node, 2); if (t == null) return Rest(node).scale;
            Frame(t, time, out int a, out int b, out float f);
            return Vector3.Lerp(t.v[a], t.v[b], f);
        }

        Quaternion SampleRot(string clip, string node, float time)
        {
            var t = Get(clip, node, 1); if (t == null) return Rest(node).rot;
            Frame(t, time, out int a, out int b, out float f);
            // Rotations interpolate with Slerp, while positions and scales interpolate linearly.
            return Quaternion.Slerp(t.q[a], t.q[b], f);
        }

        /// <summary>Rotation axis (node-local) of the dominant motion in a clip.</summary>
        Vector3 AxisOf(Track t, string node, Vector3 fallback)
        {
            // The first sample turned between 5 and 175 degrees from rest supplies the axis.
            // Samples nearer rest or a half turn are passed over.
            if (t == null) return fallback;
            var inv = Quaternion.Inverse(Rest(node).rot);
            foreach (var q in t.q)
            {
                (inv * q).ToAngleAxis(out float angle, out Vector3 axis);
                if (angle > 5f && angle < 175f) return axis.normalized;
            }
            return fallback;
        }

        void Limits(Track t, string node, bool yaw, ref float min, ref float max)
        {
            if (t == null) { min = yaw ? -40f : -6f; max = yaw ? 40f : 14f; return; }
            // Each sample relative to rest is applied to -Z and measured with the same atan2 forms
            // as the aiming code, so the clamp covers exactly what the clip reaches.
            min = float.MaxValue; max = float.MinValue;
            var inv = Quaternion.Inverse(Rest(node).rot);
            foreach (var q in t.q)
            {
                var d = inv * q * Vector3.back;
                float v = yaw ? Mathf.Atan2(-d.x, -d.z) : Mathf.Atan2(d.y, -d.z);
                v *= Mathf.Rad2Deg; min = Mathf.Min(min, v); max = Mathf.Max(max, v);
            }
        }

        // ---- apply ---------------------------------------------------

        void SetRot(string n, Quaternion q) { var l = Nodes(n); if (l != null) foreach (var t in l) t.localRotation = q; }
        /// <summary>
        /// Each setter writes every LOD copy, and does nothing for an unknown name.
        /// </summary>
        void SetPos(string n, Vector3 p) { var l = Nodes(n); if (l != null) foreach (var t in l) t.localPosition = p; }
        void SetScale(string n, Vector3 s) { var l = Nodes(n); if (l != null) foreach (var t in l) t.localScale = s; }
        void SetRotScale(string n, Quaternion q, Vector3 s) { var l = Nodes(n); if (l != null) foreach (var t in l) { t.localRotation = q; t.localScale = s; } }

        /// <summary>Camera-facing muzzle flare sized by the muzzle's flash level.</summary>
        void Flare(int g, string muzzle)
        {
            var quad = flare[g];
            if (!quad) return;
            var m = First(muzzle);
            // The muzzle clip carries the flash intensity in its scale.
            float level = m ? m.localScale.x : 0f;
            var cam = Camera.main;
            // Needs a main camera and an active muzzle scaled above 0.01; otherwise the quad is
            // hidden.
            bool on = m && m.gameObject.activeInHierarchy && level > 0.01f && cam;
            if (quad.gameObject.activeSelf != on) quad.gameObject.SetActive(on);
            if (!on) return;

            // Every visible frame draws a new roll and size jitter, so the flare flickers.
            float roll = (float)flareRnd.NextDouble() * 360f;
            FlareRolls[g] = roll;
            float parent = m.parent ? m.parent.lossyScale.x : 1f;
            // Example: diameter 0.5, level 1, parent scale 1 and flareSize 2.4 give 1.2, then
            // jitter scales it by 0.85 to 1.15.
            float d = flareDiameter * level * parent * flareSize
                * (0.85f + 0.3f * (float)flareRnd.NextDouble());  // size jitter
            quad.SetPositionAndRotation(m.position,
                Quaternion.LookRotation(cam.transform.forward, cam.transform.up) * Quaternion.AngleAxis(roll, Vector3.forward));
            // The quad hangs under the ship root, so dividing by the root's x scale keeps its
            // world diameter at d.
            var root = transform.lossyScale.x;
            quad.localScale = Vector3.one * (d / Mathf.Max(1e-4f, root));
            ++flareFrames;
        }

        // ---- geometry helpers ------------------------------------------

        static Mesh Quad()
        {
            // Unit quad in the XY plane, centred on its origin, with white vertex colours.
            var m = new Mesh { name = "muzzle_flare_quad" };
            m.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) };
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            m.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            m.RecalculateBounds();
            // Sets bounds to a unit cube, so the flat quad's bounds are not zero deep.
            m.bounds = new Bounds(Vector3.zero, Vector3.one);
            return m;
        }

        /// <summary>The exporter ships no vertex colours, so author a core→tip gradient
        /// per mesh: white at the nozzle end, darkening toward the tip with a power curve.</summary>
        Mesh PlumeGradient(Mesh src)
        {
            // Returns null for unreadable or empty meshes, and the plume graft then keeps its raw
            // mesh.
            if (!src.isReadable) { Debug.LogWarning("BRALENO_SHIP_ANIM_NOTE plume mesh not readable: " + src.name); return null; }
            var verts = src.vertices;
            if (verts.Length == 0) return null;
            // The plume's long axis is its longest bounds extent; the nozzle end is the
            // one whose vertices sit wider off that axis.
            var b = src.bounds; var e = b.extents;
            // Example: extents (1, 4, 1) pick y as the long axis.
            int axis = e.x >= e.y && e.x >= e.z ? 0 : (e.y >= e.z ? 1 : 2);
            float lo = b.min[axis], hi = b.max[axis], len = Mathf.Max(1e-5f, hi - lo);
            float accLo = 0, accHi = 0; int cLo = 0, cHi = 0;
            foreach (var p in verts)
            {
                float t = (p[axis] - lo) / len;
                var o = p - b.center; o[axis] = 0; float r = o.magnitude;
                // Mean off-axis radius is gathered over the lowest and highest quarters of the
                // long axis; the wider end counts as the nozzle.
                if (t < 0.25f) { accLo += r; cLo++; } else if (t > 0.75f) { accHi += r; cHi++; }
            }
            accLo = cLo > 0 ? accLo / cLo : 0; accHi = cHi > 0 ? accHi / cHi : 0;
            bool hotAtLow = accLo >= accHi;
            var cols = new Color[verts.Length];
            for (int i = 0; i < verts.Length; ++i)
            {
                float t = (verts[i][axis] - lo) / len;
                if (!hotAtLow) t = 1f - t;          // t=0 nozzle end for both conventions
                // With plumeFade 1.6, t 0.5 gives about 0.33, and the tip gives 0.
                float w = Mathf.Pow(1f - Mathf.Clamp01(t), plumeFade);
                cols[i] = new Color(w, w, w, 1f);
                if (t < 0.02f) plumeBase = Mathf.Max(plumeBase, w);
                if (t > 0.98f) plumeTip = Mathf.Max(plumeTip, w);
            }
            // The copy takes the colours, so the source mesh keeps its own.
            var dup = Instantiate(src); dup.name = src.name + " (gradient)"; dup.colors = cols;
            return dup;
        }

        void OnDestroy()
        {
            // Frees the materials and meshes Build created from code.
            if (plumeMat) Destroy(plumeMat);
            if (flashMat) Destroy(flashMat);
            foreach (var m in plumeMeshes.Values) if (m) Destroy(m);
            foreach (var m in cutMeshes) if (m) Destroy(m);
            if (flareQuad) Destroy(flareQuad);
        }

        /// <summary>Splits a mesh into new meshes made of selected triangles, indexed
        /// across all sub-meshes in order.</summary>
        sealed class MeshCut
        {
            /// <summary>
            /// Vertex data is read once in the constructor and reused by every Build call.
            /// </summary>
            readonly Mesh src;
            readonly int[] subStart;
            readonly Vector3[] pos;
            readonly Vector3[] nrm;
            readonly Vector4[] tan;
            readonly Color[] col;
            public int TriCount { get; }
            readonly List<int[]> subs = new List<int[]>();
            readonly List<Vector4>[] uv = new List<Vector4>[4];
            readonly int[] uvDim = new int[4];

            public MeshCut(Mesh m)
            {
                src = m;
                // subStart[s] is the global index of sub-mesh s's first triangle. Sub-meshes of 10
                // and 5 triangles give [0,10,15], so global 12 is triangle 2 of sub-mesh 1.
                subStart = new int[m.subMeshCount + 1];
                for (int s = 0; s < m.subMeshCount; ++s)
                {
                    var tris = m.GetTriangles(s);
                    subs.Add(tris);
                    subStart[s + 1] = subStart[s] + tris.Length / 3;
                }
                TriCount = subStart[m.subMeshCount];
                pos = m.vertices;
                nrm = m.normals;
                tan = m.tangents;
                col = m.colors;
                // Copies only the UV channels 0 to 3 the mesh has, along with their component
                // counts.
                for (int c = 0; c < 4; ++c)
                {
                    var attr = VertexAttribute.TexCoord0 + c;
                    if (m.HasVertexAttribute(attr))
                    {
                        uv[c] = new List<Vector4>();
                        m.GetUVs(c, uv[c]);
                        uvDim[c] = m.GetVertexAttributeDimension(attr);
                    }
                }
            }

            public Mesh Build(int[] tris, string name)
            {
                var keep = new bool[TriCount];
                // Duplicate and out-of-range indices are ignored.
                foreach (var t in tris) if (t >= 0 && t < TriCount) keep[t] = true;

                // Vertices are renumbered in first-use order. The new mesh holds only vertices its
                // kept triangles touch, and vertices shared among them stay shared.
                var remap = new Dictionary<int, int>();
                var order = new List<int>();
                var newSubs = new List<List<int>>();
                for (int s = 0; s < subs.Count; ++s)
                {
                    var outTris = new List<int>();
                    var inTris = subs[s];
                    for (int t = 0; t < inTris.Length / 3; ++t)
                    {
                        if (!keep[subStart[s] + t]) continue;
                        for (int k = 0; k < 3; ++k)
                        {
                            int vi = inTris[t * 3 + k];
                            if (!remap.TryGetValue(vi, out var ni))
                            {
                                ni = order.Count;
                                remap[vi] = ni;
                                order.Add(vi);
                            }
                            outTris.Add(ni);
                        }
                    }
                    newSubs.Add(outTris);
                }

                T[] Pick<T>(T[] values)
                {
                    // Arrays whose length differs from the vertex count, including absent ones,
                    // are dropped.
                    if (values == null || values.Length != pos.Length) return null;
                    var res = new T[order.Count];
                    for (int i = 0; i < res.Length; ++i) res[i] = values[order[i]];
                    return res;
                }

                var mesh = new Mesh { name = name };
                // Above 65000 vertices 16-bit indices cannot address them all, so 32-bit indices
                // are used.
                if (order.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.vertices = Pick(pos);
                var n = Pick(nrm); if (n != null) mesh.normals = n;
                var tg = Pick(tan); if (tg != null) mesh.tangents = tg;
                var cl = Pick(col); if (cl != null) mesh.colors = cl;
                for (int c = 0; c < 4; ++c)
                {
                    if (uv[c] == null || uv[c].Count != pos.Length) continue;
                    // One- or two-component channels are written as Vector2, wider ones as
                    // Vector4.
                    if (uvDim[c] <= 2)
                    {
                        var list = new List<Vector2>(order.Count);
                        foreach (var i in order) list.Add(uv[c][i]);
                        mesh.SetUVs(c, list);
                    }
                    else
                    {
                        var list = new List<Vector4>(order.Count);
                        foreach (var i in order) list.Add(uv[c][i]);
                        mesh.SetUVs(c, list);
                    }
                }
                // The sub-mesh count is kept even for sub-meshes left empty, so material slots
                // still line up with the copied sharedMaterials.
                mesh.subMeshCount = newSubs.Count;
                // Per-sub-mesh bounds are skipped and recalculated once at the end.
                for (int s = 0; s < newSubs.Count; ++s) mesh.SetTriangles(newSubs[s], s, false);
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
