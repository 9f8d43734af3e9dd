/*
 * Builds the story and owns its world-side objects. The constructor reads story data, island
 * position and radii, loads saved progress, creates the film and journal UI only when a HUD
 * exists, builds fog, escort and table, registers the quest step types and bus handlers, and runs
 * a first Sync. The rest spawns and animates the quest fragment and its optional lidded prop. It
 * also keeps the copied glow materials and their baseline emissive, and runs the fog ring, which
 * pushes the player back until the island is unlocked and lifts during the finale. Chapter 6's
 * trail of lights and the gulls over the beacon are built here too. Frame and LateFrame call the
 * per-frame updates.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;

namespace Garrito.Ocean
{
    public sealed partial class OceanStory
    {
        public OceanStory(OceanData source, OceanWorld ownerWorld, OceanAtoll hub, Transform root, Transform ui, Action<string> notice)
        {
            // Uses the owning world's context, falling back to the current one.
            ctx = ownerWorld != null && ownerWorld.Context != null ? ownerWorld.Context : OceanContext.Current;
            D = source.StoryNode;
            mara = new OceanNode();
            // The mara node stays empty if no NPC has that id, and SayMara then does nothing.
            foreach (var n in source.AtollNode["npcs"].Items) if (n["id"].Str("") == "mara") { mara = n; break; }
            var ci = D["island"];
            var site = new OceanNode();
            foreach (var n in source.WorldNode["storySites"].Items) if (n["id"].Str("") == "land") { site = n; break; }
            // A storySites entry with id "land" wins over the story's own island data.
            var isl = site.IsNull ? ci["pos"] : site["pos"];
            // A non-array position falls back to (640, Surface, 640) in web coordinates; missing
            // array elements default one by one.
            islPos = isl.IsArray ? OceanCoords.FromWeb(isl[0].Num(640), isl[1].Num(Surface), isl[2].Num(640)) : OceanCoords.FromWeb(640, Surface, 640);
            islRotY = (site.IsNull ? ci["rotY"] : site["rotY"]).Num(0);
            // Fog radius defaults to 150 m and trigger radius to 60 m.
            fogR = ci["fogRadius"].Num(150); trigR = ci["triggerRadius"].Num(60);
            OceanChart.Warm();
            // Progress loads before the world is built, so the first Sync sees saved fragments and
            // lays table pieces.
            Load();
            if (ctx.Hud != null)
            {
                // Without a HUD, cine and journalUi stay null; the code reaches them through null
                // checks or JournalOpen.
                cine = new OceanCinematic(ctx) { Skip = Skip };
                journalUi = new OceanJournal(ctx) { CloseRequested = CloseJournal };
            }
            BuildWorld();
            RegisterSteps();
            OceanBus.On<OceanEvents.QuestUpdateInfo>("quest-update", OnQuest);
            OceanBus.On<OceanEvents.QuestRewardInfo>("quest-reward", OnReward);
            // A district that has just loaded may hold the fragment's spawn anchor, so the live
            // fragment is placed again.
            OceanBus.On("district-loaded", _ => { if (frag != null) PlaceFrag(frag); });
            OceanBus.On("stage", OnStage);
            OceanBus.On<OceanEvents.EscapeInfo>("escape", OnEscape);
            // The badge shows the loaded unread flag before any change.
            Badge(); Sync();
        }

        // --- Public state ---------------------------------------------------
        public IReadOnlyList<int> Fragments => fragments;
        public bool Has(int n) => fragments.Contains(n);
        public int FragmentCount => fragments.Count;
        public int Chapter => ChapterNow();
        public bool FinaleDone => finale;
        public bool JournalOpen => journalUi != null && journalUi.Open;
        public IReadOnlyList<string> JournalEntries => journalLog;
        public bool Unread => unread;
        public OceanJournal JournalView => journalUi;
        public OceanCinematic Cinematic => cine;
        public bool CinematicRunning => cineState != null;
        public bool FinaleRunning => fin != null;
        public float FinaleTime => fin?.t ?? -1f;
        public Vector3 IslandPosition => islPos;
        public bool IslandLoaded => islandRoot != null;
        public Transform Island => islandRoot;
        public Transform Table => tableRoot;

        // --- World: table, island, beacon, fog, escort, gulls ---------------
        readonly Transform[] slots = new Transform[6];
        readonly bool[] tablePieces = new bool[6];
        readonly List<Material> beaconMats = new List<Material>();
        /// <summary>
        /// Baseline emissive for each material copy; its keys are also what Release destroys.
        /// </summary>
        readonly Dictionary<Material, Color> baseEmissive = new Dictionary<Material, Color>();
        readonly List<MeshRenderer> beams = new List<MeshRenderer>();
        /// <summary>
        /// Captures the piece number from names such as Fragment_3.
        /// </summary>
        static readonly Regex FragName = new Regex(@"^Fragment_(\d+)");
        static readonly int EmissiveId = Shader.PropertyToID("emissiveFactor");
        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        static Material glowMat;
        /// <summary>
        /// glowOverlay is the routing last applied; glowHeld is the hold state passed by ref to the
        /// overlay bridge.
        /// </summary>
        bool glowOverlay, glowHeld;
        void BuildWorld()
        {
            worldRoot = ctx.WorldRoot;
            // Both lights start at intensity 0, with ranges of 14 and 140 m; the updates raise
            // them.
            fragLight = OceanGameplayFx.PointLight("Story fragment light", worldRoot, OceanGameplayFx.Hex(0xffd27a), 0, 14);
            beaconLight = OceanGameplayFx.PointLight("Story beacon light", worldRoot, OceanGameplayFx.Hex(0xffe2a0), 0, 140);
            beaconLight.transform.position = islPos + Vector3.up * 20;
            BuildFog();
            BuildEscort();
            BuildTable();
        }
        static Material GlowMaterial()
        {
            // A single static instance is shared by every glow mesh.
            if (glowMat) return glowMat;
            var src = Resources.Load<Material>("Ocean/Materials/OceanStoryGlow");
            // The resource is preferred, with the shader looked up by name as a fallback.
            glowMat = src ? new Material(src) : new Material(Shader.Find("Garrito/OceanStoryGlow"));
            glowMat.name = "Thalassa story glow";
            // SrcAlpha/One blending is additive.
            glowMat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            glowMat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            OceanOverlayBridge.Route(glowMat, false);
            return glowMat;
        }
        // Story glow meshes use the shared glow material when its shader is
        // supported; otherwise they keep the material they were made with.
        static MeshRenderer Glow(string name, Mesh mesh, Transform parent, OceanGameplayFx.Mode mode, Color color)
        {
            var r = OceanGameplayFx.Make(name, mesh, parent, mode, color, true, true, false);
            var m = GlowMaterial();
            // If the shader is unsupported, the mesh keeps the material Make gave it.
            if (m && m.shader && m.shader.isSupported) r.sharedMaterial = m;
            return r;
        }
        // The shared glow material follows the screen overlay while it is
        // active, and the overlay is held while any glow mesh is up.
        void RouteGlows()
        {
            var m = GlowMaterial();
            if (!m) return;
            var on = OceanOverlayBridge.Active;
            // Routing changes only when the overlay's active state changes.
            if (on != glowOverlay) { glowOverlay = on; OceanOverlayBridge.Route(m, on); }
            var needs = frag != null || beaconK > 0 || escortOn;
            // The overlay is held while it is active and a glow is in use (fragment, lit beacon or
            // escort), except in orbit.
            OceanOverlayBridge.Hold(ref glowHeld, on && needs && ctx.Stage != "orbit");
        }
        Vector3 FragPos(OceanNode f)
        {
            var dn = f["district"].Str("");
            // The district root may be missing while that district is not loaded.
            var district = ctx.Stream?.DistrictRoot(dn);
            Transform anchor = null;
            // The anchor is a child named "spawn_" plus the data's spawn value.
            if (district && f.Has("spawn"))
            {
                var want = "spawn_" + f["spawn"].Str("");
                foreach (var t in district.GetComponentsInChildren<Transform>(true))
                    if (t.name == want) { anchor = t; break; }
            }
            Vector3 p;
            // Priority: anchor plus offset, then the explicit pos (only once the district is
            // loaded), then the fallback.
            if (anchor) p = anchor.position + OceanCoords.FromWeb(f["offset"].WebVec3);
            else if (f.Has("pos") && district) p = OceanCoords.FromWeb(f["pos"].WebVec3);
            else p = OceanCoords.FromWeb(f["fallback"].WebVec3);
            // With floor set and the district loaded, the piece snaps to the floor plus an
            // optional lift.
            if (f["floor"].Bool(false) && district) p.y = ctx.FloorFrom(p, Surface) + f["lift"].Num(0);
            return p;
        }
        void SpawnFrag(int n)
        {
            // A fragment still used by its film is kept; EndCine destroys it through DestroyFrag,
            // since frag no longer points to it.
            if (frag != null && !(cineState != null && cineState.F == frag)) DropFrag();
            frag = null;
            var def = Def(n);
            var root = new GameObject("story-fragment-" + n).transform;
            root.SetParent(worldRoot, false);
            var holder = new GameObject("holder").transform;
            holder.SetParent(root, false);
            var haloR = Glow("halo", OceanGameplayFx.Quad(), root, OceanGameplayFx.Mode.Halo, OceanGameplayFx.Hex(0xffd88a));
            haloR.transform.localScale = Vector3.one * 3.4f;
            // Without a prop the fragment is open and can be picked at once; with one it starts
            // closed.
            frag = new Frag { n = n, f = def, root = root, holder = holder, halo = haloR.transform, haloR = haloR, open = def.Has("prop") ? 0f : 1f };
            frag.model = FragmentModel(n, 1.6f, false, holder);
            if (def.Has("prop"))
            {
                try
                {
                    var go = OceanModels.Spawn(def["prop"].Str(""), Vector3.zero, worldRoot).transform;
                    go.name = "story-safe-" + n;
                    frag.prop = go;
                    frag.propAnim = go.GetComponentInChildren<Animation>();
                    var a = frag.propAnim;
                    // Samples frame 0 of Open and then disables the state, so the lid rests closed
                    // until UpdateFragPlay plays it.
                    if (a && a.GetClip("Open")) { a.playAutomatically = false; a.Stop(); a.clip = a.GetClip("Open"); a["Open"].wrapMode = WrapMode.ClampForever; a["Open"].normalizedTime = 0; a["Open"].enabled = true; a.Sample(); a["Open"].enabled = false; }
                    else frag.propAnim = null;     // no Open clip: the lid opens without animation
                }
                catch (Exception e)
                {
                    Debug.LogWarning("Thalassa story prop: " + e.Message);
                    frag.open = 1f;                // lid unavailable: fragment stays clickable
                }
            }
            PlaceFrag(frag);
        }
        void PlaceFrag(Frag F)
        {
            F.basePos = FragPos(F.f);
            if (F.prop)
            {
                F.prop.position = F.basePos + Vector3.up * F.f["propLift"].Num(0);
                // The prop is turned toward the island.
                var d = islPos - F.basePos;
                F.prop.rotation = Quaternion.Euler(0, OceanCoords.Heading(d.x, d.z), 0);
            }
            // During its film the piece is left where UpdateCine puts it.
            if (!(cineState != null && cineState.F == F)) F.root.position = F.basePos;
        }
        void DropFrag()
        {
            DestroyFrag(frag); frag = null;
            // The shared fragment light is kept and only dimmed.
            if (fragLight) fragLight.intensity = 0;
        }
        void DestroyFrag(Frag F)
        {
            if (F == null) return;
            if (F.root) UnityEngine.Object.Destroy(F.root.gameObject);
            if (F.prop) UnityEngine.Object.Destroy(F.prop.gameObject);
        }
        // The quest prop and the table piece share one model: only the
        // Fragment_N chain of this piece stays active. Its chart materials
        // glow; on the table the animation is stopped, in the world the Glow
        // clip plays and the piece is scaled to the requested size.
        Transform FragmentModel(int n, float size, bool onTable, Transform parent)
        {
            var slot = new GameObject("fragment-" + n).transform;
            slot.SetParent(parent, false);
            Transform go;
            try
            {
                var def = D["fragmentModel"];
                go = OceanModels.Spawn(def.Str("map-fragment.glb"), parent.position, slot).transform;
            }
            catch (Exception e)
            {
                Debug.LogWarning("Thalassa story fragment model: " + e.Message);
                // On failure an empty slot is returned, so callers always get a transform.
                return slot;
            }
            go.localPosition = Vector3.zero;
            go.localRotation = Quaternion.identity;
            // Exactly one Fragment_N chain stays active: the others would stack
            // overlapping charts here.
            var hit = new List<Renderer>();
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                var m = FragName.Match(t.name);
                if (!m.Success) continue;
                // Only the chain whose number equals n stays active; its renderers are gathered
                // once each for the bounds.
                bool keep = int.Parse(m.Groups[1].Value) == n;
                t.gameObject.SetActive(keep);
                if (keep) foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                    if (!hit.Contains(r)) hit.Add(r);
            }
            // Charts glow at 0.6 on the table and at 1.4 in the world.
            GlowMats(go, new Regex("Fragment chart", RegexOptions.IgnoreCase), onTable ? 0.6f : 1.4f, OceanGameplayFx.Hex(0xffb060));
            var an = go.GetComponentInChildren<Animation>();
            // On the table the piece stays at its model size; size is not applied.
            if (onTable) { if (an) { an.playAutomatically = false; an.Stop(); } return slot; }
            if (an) OceanModels.Play(an, "Glow", 1f, false);
            if (hit.Count > 0)
            {
                var bounds = hit[0].bounds;
                foreach (var r in hit) bounds.Encapsulate(r.bounds);
                // Scaled so the bounds diagonal becomes 1.2·size; a 4 m diagonal with size 1.6
                // gives a scale of 0.48 and a 1.92 m diagonal.
                var max = bounds.size.magnitude;
                if (max < 1e-4f) max = 1f;
                // The model is shifted so its bounds centre sits on the slot's origin before
                // scaling.
                go.position -= bounds.center - slot.position;
                slot.localScale = Vector3.one * (size / max * 1.2f);
            }
            return slot;
        }
        // Copies the matching materials of one model and sets their emissive;
        // the baseline colour is captured once.
        List<Material> GlowMats(Transform root, Regex names, float k, Color color)
        {
            var list = new List<Material>();
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns an array; it is written back only if something was
                // replaced.
                var mats = r.sharedMaterials;
                bool touched = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (!m || !names.IsMatch(m.name)) continue;
                    // The material is copied so the model's shared asset stays unchanged; the name
                    // is kept so later regex matches still find it.
                    var mat = new Material(m) { name = m.name };
                    if (mat.HasProperty(OceanEmissiveStrength.PropertyId)) mat.SetFloat(OceanEmissiveStrength.PropertyId, 1);
                    SetEmissive(mat, color, k, true);
                    OceanMaterials.Remap(mat, null);
                    mats[i] = mat; list.Add(mat); touched = true;
                }
                if (touched) r.sharedMaterials = mats;
            }
            return list;
        }
        void SetEmissive(Material m, Color color, float k, bool init)
        {
            foreach (var id in new[] { EmissiveId, EmissionId })
            {
                if (!m.HasProperty(id)) continue;
                Color baseColor;
                // With init, a fresh baseline is taken; otherwise the stored one is reused, so
                // repeated calls scale from the same base.
                if (init || !baseEmissive.TryGetValue(m, out baseColor))
                {
                    baseColor = m.GetColor(id); baseColor.a = 1;
                    // A black emissive is replaced by the given colour, so that scaling by k has
                    // an effect.
                    if (baseColor.maxColorComponent < 0.0001f) baseColor = color;
                    baseEmissive[m] = baseColor;
                }
                else baseColor = baseEmissive[m];
                // Emissive = baseline × k; a baseline of (1, 0.8, 0.5) with k=4 gives (4, 3.2, 2).
                m.SetColor(id, new Color(baseColor.r * k, baseColor.g * k, baseColor.b * k, 1));
                // Sets the _EMISSION keyword whenever _EmissionColor is written.
                if (id == EmissionId) m.EnableKeyword("_EMISSION");
            }
        }
        void UpdateFragVisual(float dt)
        {
            var F = frag; if (F == null || !F.root) return;
            var t = ctx.T;
            // Once opening starts (0.001), open rises to 1 over 1.4 s.
            if (F.open > 0 && F.open < 1) F.open = Mathf.Min(1, F.open + dt / 1.4f);
            // Here lamp is true when there is no lamp gate or the atoll has the lamp upgrade; the
            // carried lamp is not considered.
            var lamp = F.f["gate"].Str("") != "lamp" || LampUpgrade;
            var pulse = 0.75f + 0.25f * Mathf.Sin(t * 3f);
            // A propped fragment rises by fragLift (default 2 m) as the lid opens.
            var lift = F.f.Has("prop") ? F.f["fragLift"].Num(2) * OceanMath.Ease(F.open) : 0f;
            if (!(cineState != null && cineState.F == F))
            {
                F.root.position = F.basePos + Vector3.up * (lift + Mathf.Sin(t * 1.5f) * 0.22f);
                F.holder.Rotate(Vector3.up, -dt * 0.7f * Mathf.Rad2Deg, Space.Self);
            }
            var shown = F.open > 0;
            if (F.holder.gameObject.activeSelf != shown) F.holder.gameObject.SetActive(shown);
            // A gated piece shows a faint halo (0.18 strength); a closed one shows none.
            OceanGameplayFx.SetColor(F.haloR, OceanGameplayFx.Hex(0xffd88a, (lamp ? 1f : 0.18f) * pulse * (shown ? 1 : 0)));
            if (!(cineState != null && cineState.F == F)) F.halo.localScale = Vector3.one * (lamp ? 3.4f : 2.0f);
            OceanGameplayFx.Billboard(F.halo, ctx.Camera);
            fragLight.transform.position = F.root.position;
            // Light pulses between 14 and 22 when reachable, is 3 when gated and 0 while closed.
            fragLight.intensity = OceanGameplayFx.LightIntensity(shown ? (lamp ? 14f + 8f * pulse : 3f) : 0f);
        }
        bool LampUpgrade => ctx.Atoll != null && ctx.Atoll.Lamp;
        void UpdateFragPlay(Vector3 P, bool lamp, bool qa)
        {
            var F = frag;
            // While a film runs only QA calls continue.
            if (F == null || !F.root || (cineState != null && !qa)) return;
            if (!(ctx.Stage == "play" && ctx.PlayerTransform) && !qa) return;
            var d = Vector3.Distance(P, F.basePos);
            // The lid starts opening when the player comes within 7 m.
            if (F.propAnim && F.open == 0 && d < 7)
            {
                F.open = 0.001f;
                F.propAnim["Open"].normalizedTime = 0; F.propAnim.Play("Open");
                ctx.Toast(OceanText.Get("story.safe.open"));
            }
            else if (!F.propAnim && F.open == 0 && d < 7) F.open = 0.001f;   // fallback keeps clicking possible
            // QA skips the lid animation.
            if (qa && F.open < 1) F.open = 1f;
            // The lamp gate is passed with the carried lamp or the atoll upgrade.
            var pickable = F.f["gate"].Str("") != "lamp" || lamp || LampUpgrade;
            var q = ctx.Quests?.Active;
            if (q != null && q.Type == "fragment" && q.StepDef["n"].Int(0) == F.n && F.f["hidden"].Bool(false)
                && XZ(P, F.basePos) < F.f["hideR"].Num(70) && hintShown.Add(F.n))
                SayMara(F.f["hint"].Str(OceanText.Get("story.hint.fallback")), 5.2f);
            // Normal play measures to the bobbing piece; QA measures to its base.
            var dist = qa ? d : Vector3.Distance(P, F.root.position);
            if (dist < PickR && F.open >= 1)
            {
                if (!pickable)
                {
                    // The gate toast repeats at most every 8 s.
                    if (ctx.T - gateT > 8)
                    {
                        gateT = ctx.T;
                        ctx.Toast(F.f["gateToast"].Str(OceanText.Get("story.gate.fallback")));
                    }
                    return;
                }
                // QA picks up at once; normal play queues the pickup for Frame.
                if (qa) Pickup(F);
                else pendingPickup = F;
            }
        }
        // --- Fog state ------------------------------------------------------
        public float FogK => fogK;
        public bool FogVisible => fogRoot && fogRoot.gameObject.activeSelf;

        void BuildFog()
        {
            fogRoot = new GameObject("story-fog").transform;
            fogRoot.SetParent(worldRoot, false);
            fogRoot.position = new Vector3(islPos.x, Surface, islPos.z);
            var mat = CloudMaterial();
            fogBlock = new MaterialPropertyBlock();
            // A fixed seed gives the same ring on every run.
            var rnd = new System.Random(640); float R() => (float)rnd.NextDouble();
            for (int i = 0; i < 80; i++)
            {
                var a = R() * Mathf.PI * 2;
                // Clouds 0–55 form the wall and 56–79 the filler.
                bool wall = i < 56;       // most clouds form the rim wall
                // Wall clouds lie 0.55–1.05·fogR out; filler lies within 0.5·fogR.
                var rr = wall ? fogR * (0.55f + R() * 0.5f) : R() * fogR * 0.5f;   // the rest fill the opening
                var pos = new Vector3(Mathf.Cos(a) * rr, 4f + R() * (wall ? 42 : 60), Mathf.Sin(a) * rr);
                // Clouds are 70–140 high and 1.4× as wide.
                var s = 70f + R() * 70f;
                var go = new GameObject("cloud", typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(fogRoot, false);
                go.GetComponent<MeshFilter>().sharedMesh = OceanGameplayFx.Quad();
                var mr = go.GetComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                go.transform.localPosition = pos;
                go.transform.localScale = new Vector3(s * 1.4f, s, 1);
                fog.Add(new Cloud { t = go.transform, r = mr, basePos = pos, ph = R() * 6.28f, o = 0.75f + R() * 0.25f, sx = s * 1.4f, sy = s });
            }
        }
        static Material CloudMaterial()     // one soft cloud texture on a transparent unlit material
        {
            if (cloudMat) return cloudMat;
            var c = new OceanCanvas2D(128, 128);
            var rnd = new System.Random(128);
            for (int i = 0; i < 14; i++)
            {
                // Fourteen passes over the whole canvas, each a radial falloff around a random
                // centre, with alpha 0.55 at the centre and 0 at radius r.
                float px = 30f + (float)rnd.NextDouble() * 68f, py = 38f + (float)rnd.NextDouble() * 52f, r = 18f + (float)rnd.NextDouble() * 26f;
                c.BeginPath(); c.Rect(0, 0, 128, 128);
                c.Fill((x, y) => { float d = Mathf.Sqrt((x - px) * (x - px) + (y - py) * (y - py)); return new Color(1, 1, 1, 0.55f * Mathf.Clamp01(1f - d / r)); });
            }
            var tex = c.ToTexture(null, true, "Thalassa story cloud");
            var m = new Material(Shader.Find("Universal Render Pipeline/Unlit")) { name = "Thalassa story fog", renderQueue = 3000 };
            m.SetFloat("_Surface", 1); m.SetFloat("_Blend", 0);     // URP transparent surface
            m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_SrcBlendAlpha", (float)UnityEngine.Rendering.BlendMode.One);
            m.SetFloat("_DstBlendAlpha", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_ZWrite", 0); m.SetFloat("_Cull", 0);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.SetOverrideTag("RenderType", "Transparent");
            m.SetTexture("_BaseMap", tex); m.SetColor("_BaseColor", Color.white);
            cloudMat = m; return m;
        }
        void LiftFogNow()
        {
            fogK = 0;
            if (fogRoot) fogRoot.gameObject.SetActive(false);
        }
        void UpdateFog(float dt)
        {
            if (!fogRoot || !fogRoot.gameObject.activeSelf) return;
            var wash = Color.Lerp(ctx.SkyFogColorWeb, Color.white, 0.45f);
            // As fogK falls from 1 to 0, clouds sink up to 70 m and spread out to 1.8× their base
            // radius.
            var tt = ctx.T; var sink = (1f - fogK) * 70f; var spread = 1f + (1f - fogK) * 0.8f;
            foreach (var cl in fog)
            {
                cl.t.localPosition = new Vector3(cl.basePos.x * spread + Mathf.Sin(tt * 0.05f + cl.ph) * 6f, cl.basePos.y + sink, cl.basePos.z * spread);
                var col = wash; col.a = cl.o * fogK;        // ring dissolves as fogK falls
                cl.r.GetPropertyBlock(fogBlock); fogBlock.SetColor("_BaseColor", col); cl.r.SetPropertyBlock(fogBlock);
            }
            // Once faded, the ring is deactivated and the fog updates skip from then on.
            if (fogK <= 0.001f) { fogRoot.gameObject.SetActive(false); return; }
            var pl = ctx.Player; if (pl == null || !pl.Transform) return;
            var P = pl.Position;
            var rr = XZ(P, islPos);
            // Before unlock, inside 0.85·fogR the push grows with depth; with fogR 150 and the
            // player at 100 m it is (127.5−100)·1.6 = 44 m/s.
            if (!unlocked && ctx.Stage == "play" && rr < fogR * 0.85f)
            {
                var push = (fogR * 0.85f - rr) * 1.6f * dt;
                var dir = new Vector3(P.x - islPos.x, 0, P.z - islPos.z) / Mathf.Max(rr, 0.001f);
                var np = P + dir * push;
                // ResolveMove, when present, lets collisions limit the push.
                pl.Position = ctx.ResolveMove != null ? ctx.ResolveMove(P, np) : np;
                pl.Velocity += dir * dt * 6f;
                // The blocked toast repeats at most every 12 s.
                if (ctx.T - fogToastT > 12) { fogToastT = ctx.T; ctx.Toast(D["fog"]["blocked"].Str(OceanText.Get("story.fog.fallback"))); }
            }
            else if (unlocked && !finale && ctx.Stage == "play" && rr < fogR && !fogEntered)
            {
                // The entry toast plays once per session; fogEntered is not saved.
                fogEntered = true; ctx.Toast(D["fog"]["enter"].Str(""));
            }
        }
        // Clouds face the camera. Near the ring the scene fog is pulled in and
        // washed towards white, unless the values written last frame are still
        // in place.
        void LateFog()
        {
            if (!fogRoot || !fogRoot.gameObject.activeSelf) return;
            var cam = ctx.Camera; if (!cam) return;
            foreach (var cl in fog) cl.t.rotation = cam.transform.rotation;
            var d = XZ(cam.transform.position, islPos);
            // seal is 0 at 1.05·fogR and 1 at 60 m further in; with fogR 150, 157.5 m gives 0 and
            // 97.5 m gives 1.
            var seal = Mathf.Clamp01((fogR * 1.05f - d) / 60f);
            // Smoothstep of seal, scaled by fogK.
            var enclosed = seal * seal * (3f - 2f * seal) * fogK;
            if (enclosed <= 0 || ctx.Underwater) return;
            if (ctx.SkyFogNear == fogNearW && ctx.SkyFogFar == fogFarW) return;     // our values are still in place
            var washSky = Color.Lerp(ctx.SkyFogColorWeb, Color.white, 0.45f);
            ctx.SkyFogNear = Mathf.Lerp(ctx.SkyFogNear, 4f, enclosed);
            ctx.SkyFogFar = Mathf.Lerp(ctx.SkyFogFar, 70f, enclosed);
            ctx.SkyFogColorWeb = Color.Lerp(ctx.SkyFogColorWeb, washSky, enclosed * 0.8f);
            // Remembers the values written, so the next frame can tell whether they are still in
            // place.
            fogNearW = ctx.SkyFogNear; fogFarW = ctx.SkyFogFar;
        }
        // Chapter 6: a trail of lights leads the player toward the island.
        readonly List<MeshRenderer> escort = new List<MeshRenderer>();
        Transform escortRoot;
        /// <summary>
        /// escortTold ensures the start line is said once per session; escortPending holds it until
        /// a bubble is free.
        /// </summary>
        bool escortOn, escortTold, escortPending;
        float sungT = -99f;
        public bool EscortOn => escortOn;
        void BuildEscort()
        {
            escortRoot = new GameObject("story-escort").transform;
            escortRoot.SetParent(worldRoot, false);
            for (int i = 0; i < 12; i++)
            {
                var m = Glow("light", OceanGameplayFx.Quad(), escortRoot, OceanGameplayFx.Mode.Halo, OceanGameplayFx.Hex(0x9fe8ff));
                m.transform.localScale = Vector3.one * 1.6f;
                escort.Add(m);
            }
            escortRoot.gameObject.SetActive(false);
        }
        void StartEscort()
        {
            if (escortOn) return;
            escortOn = true; escortRoot.gameObject.SetActive(true);
            // The start line is only queued here; UpdateEscort says it.
            if (!escortTold) escortPending = true;
            SingBarry();
        }
        void StopEscort()
        {
            escortOn = false;
            if (escortRoot) escortRoot.gameObject.SetActive(false);
        }
        void SingBarry()
        {
            // The song plays at most every 80 s.
            if (ctx.T - sungT < 80) return;
            sungT = ctx.T;
            // Whale errors are swallowed.
            try { ctx.Whale?.DebugSing(); } catch (Exception) { }
        }
        void UpdateEscort()
        {
            if (!escortOn) return;
            // One line, once, and only while no other bubble is open.
            if (escortPending && ctx.Stage == "play" && cine != null && !cine.BubbleOpen)
            {
                escortPending = false; escortTold = true;
                cine.Say(OceanText.Get("story.barry"), OceanTheme.Whale, OceanChart.WhaleIcon(), D["escort"]["start"].Str(""), 6.5f);
            }
            var P = ctx.PlayerPos;
            var dx = islPos.x - P.x; var dz = islPos.z - P.z;
            var dist = Mathf.Max(Mathf.Sqrt(dx * dx + dz * dz), 1f);
            // The trail hides within trigR + 10 m of the island and outside play.
            var on = ctx.Stage == "play" && dist > trigR + 10f;     // only while still away from the island
            if (escortRoot.gameObject.activeSelf != on) escortRoot.gameObject.SetActive(on);
            if (!on) return;
            // While the trail shows, the song repeats every 95 s.
            if (ctx.T - sungT > 95) SingBarry();
            var t = ctx.T; var y = Mathf.Min(36.8f, P.y + 1f);
            for (int i = 0; i < escort.Count; i++)
            {
                var m = escort[i];
                // (t·6) % 6 wraps from 0 to 6 each second, so the lights creep 6 m/s toward the
                // island and jump back; s spans about 1 to 73 m.
                var s = 7 + i * 6 - t * 6f % 6f;              // lights spaced 6 m apart along the way
                // Lights that would fall within 20 m of the island are hidden.
                var near = s <= dist - 20f;
                if (m.gameObject.activeSelf != near) m.gameObject.SetActive(near);
                if (!near) continue;
                m.transform.position = new Vector3(P.x + dx / dist * s - Mathf.Sin(t * 1.3f + i) * 0.8f, y + Mathf.Sin(t * 2f + i * 0.7f) * 0.5f, P.z + dz / dist * s + Mathf.Cos(t * 1.1f + i) * 0.8f);
                // Alpha fades along the trail, from full at the first light to 1/12 at the last,
                // with a flicker.
                OceanGameplayFx.SetColor(m, OceanGameplayFx.Hex(0x9fe8ff, (1f - (float)i / escort.Count) * (0.55f + 0.45f * Mathf.Sin(t * 4f + i))));
                OceanGameplayFx.Billboard(m.transform, ctx.Camera);
            }
        }
        // Gulls circle the beacon once the island is lit.
        List<Gull> gulls;
        public int StoryGullCount => gulls?.Count ?? 0;
        void EnsureGulls()
        {
            // Built once, and only when the island exists.
            if (gulls != null || !islandRoot) return;
            var wing = new Mesh();
            wing.vertices = new[] { new Vector3(0, 0, -0.12f), new Vector3(0, 0, 0.12f), new Vector3(1.1f, 0.05f, 0) };
            wing.triangles = new[] { 0, 1, 2 };
            wing.RecalculateNormals(); wing.RecalculateBounds(); wing.name = "Story gull wing";
            var body = OceanGameplayFx.Sphere(8, 6);
            var bodyMat = OceanLife.Lit(OceanGameplayFx.Hex(0xf4f4ee), false, true);
            var wingMat = OceanLife.Lit(OceanGameplayFx.Hex(0x9aa2a8), false, true);
            var rnd = new System.Random(8);
            var holder = new GameObject("story-gulls").transform;
            holder.SetParent(worldRoot, false);
            gulls = new List<Gull>();
            for (int i = 0; i < 8; i++)
            {
                var g = new GameObject("gull").transform;
                g.SetParent(holder, false);
                g.localScale = Vector3.one * 1.4f;
                Part("body", g, body, bodyMat).localScale = new Vector3(0.14f, 0.14f, 0.42f);
                var wl = Part("wing L", g, wing, wingMat);
                wl.localRotation = Quaternion.identity;
                var wr = Part("wing R", g, wing, wingMat);
                // Negative x scale mirrors the right wing.
                wr.localScale = new Vector3(-1, 1, 1);
                // Radius 10–28 m, height 6–18 m, speed 0.25–0.45 rad/s with gulls 0, 3 and 6
                // reversed, and a flap rate of 6–9.
                gulls.Add(new Gull { g = g, L = wl, R = wr, r = 10f + (float)rnd.NextDouble() * 18f, h = 6f + (float)rnd.NextDouble() * 12f, sp = (0.25f + (float)rnd.NextDouble() * 0.2f) * (i % 3 == 0 ? -1 : 1), ph = (float)rnd.NextDouble() * 6.28f, fl = 6f + (float)rnd.NextDouble() * 3f });
            }
        }
        static Transform Part(string name, Transform parent, Mesh mesh, Material mat)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.GetComponent<MeshRenderer>(); r.sharedMaterial = mat; r.shadowCastingMode = ShadowCastingMode.Off;
            return go.transform;
        }
        void UpdateGulls()
        {
            if (gulls == null) return;
            var c = BeaconPos; var t = ctx.T;
            foreach (var g in gulls)
            {
                var a = t * g.sp + g.ph;
                // Height is the beacon's plus 0.4·h, bobbing ±2 m.
                var p = new Vector3(c.x - Mathf.Cos(a) * g.r, c.y + g.h * 0.4f + Mathf.Sin(t * 0.7f + g.ph) * 2f, c.z + Mathf.Sin(a) * g.r);
                // (sin a, 0, cos a) is the derivative of the orbit position; the sign of sp makes
                // the gull face its direction of travel.
                var tangent = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * Mathf.Sign(g.sp);
                g.g.position = p;
                // Banks by up to 0.2 rad over the circle.
                g.g.rotation = Quaternion.LookRotation(tangent) * Quaternion.Euler(0, 0, Mathf.Sin(a) * 0.2f * Mathf.Rad2Deg);
                // Wings flap ±0.6 rad in opposite directions.
                var fl = Mathf.Sin(t * g.fl + g.ph) * 0.6f * Mathf.Rad2Deg;
                g.L.localRotation = Quaternion.Euler(0, 0, fl);
                g.R.localRotation = Quaternion.Euler(0, 0, -fl);
            }
        }
    }
}
