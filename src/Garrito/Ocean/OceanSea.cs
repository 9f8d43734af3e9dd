/*
 * Streams the sea's districts around the player from the world data and fills each loaded district
 * with kelp, spawn anchors, chests and creatures. The other classes cover air and relics, the
 * fortress turrets, a whale, dolphin pods, an orbit camera and patrolling guards.
 * OceanStreaming.Update creates a district's root and raises DistrictLoaded, or raises
 * DistrictUnloaded and then destroys that root. OceanTreasures and OceanFauna have handlers with
 * that same (id, root) signature: they attach their objects under the root, and on unload they
 * drop their references. Chest and relic progress is kept in PlayerPrefs under keys built by
 * OceanSave.Key, and notable moments are sent as OceanBus events.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Garrito.Ocean
{
    // Districts load as the player nears them and unload when far; the zone is the district the
    // player is in. The seabed is a height field under the whole sea.
    public sealed class OceanStreaming
    {
        /// <summary>
        /// data supplies the world node and its half-size; worldRoot is the parent of every
        /// district root.
        /// </summary>
        readonly OceanData data; readonly Transform worldRoot;
        /// <summary>
        /// Maps a district id to its root. Membership in this map is what decides whether Update
        /// loads or unloads a district.
        /// </summary>
        readonly Dictionary<string, Transform> loaded = new Dictionary<string, Transform>();
        readonly Dictionary<string, Material> instanceMaterials = new Dictionary<string, Material>();
        /// <summary>
        /// reach is how far past a district's radius it stays loaded. The seabed values shape the
        /// height field in SeabedHeight.
        /// </summary>
        readonly float reach, seabedBase, seabedAmp;
        /// <summary>
        /// Unloaded is raised before the root is destroyed, so handlers still get a live transform.
        /// </summary>
        public event Action<string, Transform> DistrictLoaded, DistrictUnloaded;
        public OceanStreaming(OceanData data, Transform worldRoot, Transform city, bool mobile)
        {
            // The mobile reach is 120 m against 220 m otherwise, so fewer districts and tiles are
            // active on mobile.
            this.data = data; this.worldRoot = worldRoot; reach = mobile ? 120f : 220f;
            var s = data.WorldNode["seabed"];
            // A missing "seabed" node falls back to a base of 4 and an amplitude of 3.
            seabedBase = s["base"].Num(4f); seabedAmp = s["amp"].Num(3f);
        }
        public int TileCount { get; private set; }
        public int DistrictCount => loaded.Count;
        public int ScatterCount => instanceMaterials.Count;
        public IEnumerable<string> DistrictIds => loaded.Keys;
        /// <summary>
        /// Returns null for a null id, an unknown id, or a root whose GameObject has already been
        /// destroyed (Unity's bool test).
        /// </summary>
        public Transform DistrictRoot(string id) => id != null && loaded.TryGetValue(id, out var t) && t ? t : null;
        /// <summary>
        /// Zone stays empty until the first Update sets it.
        /// </summary>
        public string Zone { get; private set; } = "";
        public string ZoneId { get; private set; } = "open-ocean";
        /// <summary>
        /// Ignores p.y. With the defaults the floor lies between 1 and 7. At x = 0 the sine is 0,
        /// so the height is exactly the base of 4.
        /// </summary>
        public float SeabedHeight(Vector3 p) => seabedBase + seabedAmp * Mathf.Sin(p.x / 61f) * Mathf.Cos(p.z / 73f);
        public void Update(Vector3 p)
        {
            float half = data.HalfWorld, tile = 100f;
            int tiles = 0;     // the seabed's 100 m tiles of the world within reach
            // Steps over the tile corners from -half to half. A tile counts when its centre lies
            // within reach plus 71 m, which is about half of a 100 m tile's diagonal, so a tile
            // counts if any part of it could be in reach. For example, half = 500 tests 10 × 10
            // tiles.
            for (float x = -half; x < half; x += tile)
                for (float z = -half; z < half; z += tile)
                    if (new Vector2(x + tile / 2 - p.x, z + tile / 2 - p.z).magnitude < reach + tile * 0.71f) tiles++;
            TileCount = tiles;
            // The zone is reset to open ocean on every call, so leaving all districts restores it.
            // If several districts contain p, the last one in the list wins.
            Zone = OceanText.Get("zone.open"); ZoneId = "open-ocean";
            foreach (var d in data.WorldNode["districts"].Items)
            {
                string id = d["id"].Str(""); var c = d["pos"].Pos; float r = d["radius"].Num(80f);
                // Only the horizontal distance counts; depth is ignored.
                float dist = new Vector2(p.x - c.x, p.z - c.z).magnitude;
                if (dist < r) { Zone = d["title"].Str(id); ZoneId = id; }
                // For example, with r = 80 and reach = 220 a district is wanted while the player
                // is under 300 m away, and it unloads at 300 m or more.
                bool want = dist < r + reach;
                // Loads only districts not already in the map. On unload the entry is removed
                // before the event fires and before the root is destroyed.
                if (want && !loaded.ContainsKey(id)) Load(id, d, c);
                else if (!want && loaded.TryGetValue(id, out var root)) { loaded.Remove(id); DistrictUnloaded?.Invoke(id, root); if (root) UnityEngine.Object.Destroy(root.gameObject); }
            }
        }
        /// <summary>
        /// Builds the district root at the district centre, lifted to the seabed height. It adds
        /// anchor and kelp children, registers the root, then announces it.
        /// </summary>
        void Load(string id, OceanNode d, Vector3 c)
        {
            var root = new GameObject("district " + id).transform;
            // Parenting happens first with worldPositionStays false; the position is then set in
            // world space.
            root.SetParent(worldRoot, false); root.position = new Vector3(c.x, SeabedHeight(c), c.z);
            foreach (var a in d["anchors"].Items)
            {
                var t = new GameObject("spawn_" + a["name"].Str("")).transform;
                // Anchor offsets are added to the raw centre c, not to the root, so their height
                // does not follow the seabed.
                t.SetParent(root, false); t.position = c + a["offset"].Pos;
            }
            foreach (var k in d["kelp"].Items)
            {
                var go = new GameObject(k["name"].Str("kelp"), typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(root, false); go.transform.position = c + k["offset"].Pos;
                float h = k["height"].Num(8f);
                // The mesh has no vertices, only bounds centred at half height. For h = 8 the
                // bounds are centred at y = 4 and span 0 to 8 above the kelp's pivot.
                go.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "kelp", bounds = new Bounds(new Vector3(0, h / 2, 0), new Vector3(1, h, 1)) };
                // Each kelp gets its own new Material, named from the data, or "Kelp" when the
                // data gives none.
                go.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("glTF/PbrMetallicRoughness")) { name = k["material"].Str("Kelp") };
            }
            // The root is registered before the events fire, so handlers that call
            // DistrictRoot(id) already find it.
            loaded[id] = root;
            DistrictLoaded?.Invoke(id, root);
            OceanBus.Emit("district-loaded", new OceanEvents.DistrictInfo { Id = id, Root = root });
        }
        // The instanced scatter is drawn by the renderer; there is nothing to draw here.
        public void Render() { }
    }

    // The chests of the sea: each lies in its district and is there while the district is loaded;
    // opened ones are kept in PlayerPrefs ("chest:<id>").
    public sealed class OceanTreasures
    {
        /// <summary>
        /// t exists only while the chest's district is loaded. openT holds ctx.T at the moment of
        /// opening, or -1 if the chest was never opened this session.
        /// </summary>
        public sealed class Treasure { public string id, district; public bool opened; public string kind; public Vector3 pos; public Transform t; public float openT = -1; }
        readonly OceanContext ctx;
        readonly List<Treasure> list = new List<Treasure>();
        public OceanTreasures(OceanContext ctx)
        {
            // Registers itself on the context. Every chest starts closed until RestoreFound reads
            // the saved state.
            this.ctx = ctx; ctx.Treasures = this;
            foreach (var n in ctx.Data.WorldNode["treasures"].Items)
                list.Add(new Treasure { id = n["id"].Str(""), district = n["district"].Str(""), kind = n["kind"].Str("chest"), pos = n["pos"].Pos });
        }
        // The chests of the loaded districts.
        public IEnumerable<Treasure> All { get { foreach (var t in list) if (t.t) yield return t; } }
        /// <summary>
        /// Count and Found cover every chest in the data, loaded or not.
        /// </summary>
        public int Count => list.Count;
        public int Found { get { int n = 0; foreach (var t in list) if (t.opened) n++; return n; } }
        public Vector3 Position(int i) => list[i].pos;
        /// <summary>
        /// True for 1.2 time units after opening. With openT = 10, it is true at T = 10.5 and false
        /// at T = 11.2.
        /// </summary>
        public bool Opening(int i) => list[i].openT >= 0 && ctx.T - list[i].openT < 1.2f;
        public Treasure Near { get; private set; }
        /// <summary>
        /// Overwrites the in-memory state. Only a stored value of 1 counts as opened.
        /// </summary>
        public void RestoreFound() { foreach (var t in list) t.opened = PlayerPrefs.GetInt(OceanSave.Key("chest:" + t.id), 0) == 1; }
        public void OnDistrictLoaded(string id, Transform root)
        {
            foreach (var t in list)
                if (t.district == id) { t.t = new GameObject("treasure " + t.id).transform; t.t.SetParent(root, false); t.t.position = t.pos; }
        }
        /// <summary>
        /// Only the reference is cleared; the object goes away with the root that streaming
        /// destroys.
        /// </summary>
        public void OnDistrictUnloaded(string id, Transform root) { foreach (var t in list) if (t.district == id) t.t = null; }
        public static string Label(string kind) => OceanText.Get("treasure." + kind);
        public void UpdateNear(Vector3 p)
        {
            // Picks the nearest unopened loaded chest closer than 5 m. On a tie the first one
            // wins, because the test is a strict less-than.
            Near = null; float best = 5f;
            foreach (var t in All) { float d = Vector3.Distance(p, t.pos); if (!t.opened && d < best) { best = d; Near = t; } }
        }
        public bool TryOpenNear()
        {
            // Recomputes Near at the player's current position, so an out-of-date Near is never
            // opened.
            UpdateNear(ctx.PlayerPos);
            var t = Near; if (t == null) return false;
            t.opened = true; t.openT = ctx.T; Near = null;
            // Uses the same key that RestoreFound reads.
            PlayerPrefs.SetInt(OceanSave.Key("chest:" + t.id), 1); PlayerPrefs.Save();
            OceanBus.Emit("treasure-open", new OceanEvents.TreasureInfo { Kind = t.kind, Position = t.pos });
            // The toast uses the label text before the first ':'. Found already counts this chest,
            // so the message reads like 3 of 10.
            ctx.Toast(OceanText.Get("treasure.opened", Label(t.kind).Split(':')[0], Found, Count));
            return true;
        }
    }

    // Fish schools and creatures of each district, there while it is loaded: each swims a slow
    // circle about its home.
    public sealed class OceanFauna
    {
        /// <summary>
        /// r is the radius of the swim circle and ph is the creature's phase offset in radians.
        /// </summary>
        public sealed class Creature { public string kind, file, district; public Transform o; public Vector3 home; public float r, ph; }
        readonly OceanContext ctx;
        readonly List<Creature> creatures = new List<Creature>();
        /// <summary>
        /// Yields only the creatures whose district is loaded.
        /// </summary>
        public IEnumerable<Creature> Creatures { get { foreach (var c in creatures) if (c.o) yield return c; } }
        public OceanFauna(OceanContext ctx)
        {
            this.ctx = ctx; ctx.Fauna = this;
            int i = 0;
            // Each entry gets the phase i × 1.3 (the third gets 2.6), so creatures sharing a home
            // don't overlap. With no kind and no file given, kind is "school" and file is "fish".
            foreach (var n in ctx.Data.WorldNode["fauna"].Items)
                creatures.Add(new Creature { kind = n["kind"].Str("school"), file = n["file"].Str(n["kind"].Str("fish")), district = n["district"].Str(""), home = n["pos"].Pos, r = n["radius"].Num(6f), ph = i++ * 1.3f });
        }
        public int SchoolCount { get { int n = 0; foreach (var c in Creatures) if (c.kind == "school") n++; return n; } }
        public void OnDistrictLoaded(string id, Transform root)
        {
            foreach (var c in creatures)
                if (c.district == id) { c.o = new GameObject(c.file).transform; c.o.SetParent(root, false); }
            // Tick(0) positions every loaded creature straight away from the current ctx.T.
            Tick(0);
        }
        public void OnDistrictUnloaded(string id, Transform root) { foreach (var c in creatures) if (c.district == id) c.o = null; }
        public void Tick(float dt)
        {
            foreach (var c in Creatures)
            {
                // The pose is computed from ctx.T alone, so a creature's place depends only on
                // time, not on accumulated steps. With T = 0 and ph = 0, it sits at home plus (r,
                // 0, 0).
                float a = ctx.T * 0.2f + c.ph;
                // Circles with radius r in the horizontal plane and bobs up to 1 unit vertically
                // at 0.7 of the circling rate.
                c.o.position = c.home + new Vector3(Mathf.Cos(a) * c.r, Mathf.Sin(a * 0.7f), Mathf.Sin(a) * c.r);
                // (-sin a, 0, cos a) is the direction of travel as a grows. The extra 90° yaw is
                // applied after facing along it.
                c.o.rotation = Quaternion.LookRotation(new Vector3(-Mathf.Sin(a), 0, Mathf.Cos(a))) * Quaternion.Euler(0, 90, 0);
            }
        }
    }

    // Air, relics and the fortress: air drains under water and refills at the surface; a relic is
    // picked up close by; the fortress zone warns and its turrets knock the diver back.
    public sealed class OceanAdventure
    {
        sealed class Relic { public string id, name; public Vector3 pos; public bool quarter, taken; }
        readonly List<Relic> relics = new List<Relic>();
        readonly Func<Vector3, float> floorAt;
        /// <summary>
        /// fortress is null when the world has no "fortress" node; the radius defaults to 60.
        /// </summary>
        readonly Vector3? fortress; readonly float fortressRadius;
        /// <summary>
        /// The turret countdown starts at 0, so the first qualifying tick fires straight away.
        /// </summary>
        float turretT;
        public event Action<string> Notice;
        public event Action<Vector3> Knockback;
        public float Air { get; private set; } = 100f;
        public float MaxAir => 100f;
        public float TurretAccuracy { get; set; } = 1f;
        public float AirDrainMultiplier { get; set; } = 1f;
        public bool FortressWarning { get; private set; }
        public int RelicCount => relics.Count;
        public int Collected { get { int n = 0; foreach (var r in relics) if (r.taken) n++; return n; } }
        public string LastCollectedId { get; private set; }
        /// <summary>
        /// Is false when there is no current context or quest system.
        /// </summary>
        public bool CompassDone => OceanContext.Current?.Quests?.State("compass") == "turned-in";
        public string Objective => OceanText.Get("adventure.objective");
        public OceanAdventure(OceanData data, Transform root, OceanStreaming stream, Func<Vector3, float> floorAt)
        {
            this.floorAt = floorAt;
            var f = data.WorldNode["fortress"];
            if (!f.IsNull) { fortress = f["pos"].Pos; fortressRadius = f["radius"].Num(60); }
            foreach (var n in data.WorldNode["relics"].Items)
            {
                var r = new Relic { id = n["id"].Str(""), name = n["name"].Str(""), pos = n["pos"].Pos, quarter = n["quarter"].Bool(false) };
                // The taken state is restored from PlayerPrefs when the object is built.
                r.taken = PlayerPrefs.GetInt(OceanSave.Key("relic:" + r.id), 0) == 1;
                relics.Add(r);
            }
        }
        /// <summary>
        /// Returns the first untaken relic within 3 m in list order, not the nearest one.
        /// </summary>
        Relic Close(Vector3 p) { foreach (var r in relics) if (!r.taken && Vector3.Distance(p, r.pos) < 3f) return r; return null; }
        public string Nearby(Vector3 p) => Close(p)?.name;
        public bool TryCollect(Vector3 p)
        {
            var r = Close(p); if (r == null) return false;
            r.taken = true; LastCollectedId = r.id;
            PlayerPrefs.SetInt(OceanSave.Key("relic:" + r.id), 1); PlayerPrefs.Save();
            OceanBus.Emit("relic-collected", r.id);
            // Collected already includes this relic.
            Notice?.Invoke(OceanText.Get("relic.found", r.name, Collected, RelicCount));
            return true;
        }
        /// <summary>
        /// Returns null once every quarter relic is taken.
        /// </summary>
        public Vector3? FirstAvailableQuarterRelic() { foreach (var r in relics) if (r.quarter && !r.taken) return r.pos; return null; }
        public void Tick(float dt, Vector3 p)
        {
            // The diver counts as under water only below 1.2 m under the surface. Shallower than
            // that, air refills.
            bool under = p.y < OceanWorld.Surface - 1.2f;
            float was = Air;
            // Drain is 1.6 per second times the multiplier; refill is 25 per second. Full air
            // lasts 62.5 s at a multiplier of 1, and empty refills in 4 s.
            Air = under ? Mathf.Max(0, Air - dt * 1.6f * AirDrainMultiplier) : Mathf.Min(MaxAir, Air + dt * 25f);
            // Comparing against the previous value makes each threshold message fire once per
            // crossing rather than on every tick.
            if (was >= 25 && Air < 25) { OceanBus.Emit("air-low", null); Notice?.Invoke(OceanText.Get("air.low")); }
            if (was > 0 && Air <= 0) { OceanBus.Emit("air-empty", null); Notice?.Invoke(OceanText.Get("air.empty")); }
            // With no air and still under water, the diver is pushed up 24 units per second.
            if (Air <= 0 && under) Knockback?.Invoke(Vector3.up * 24f * dt);
            if (was < MaxAir && Air >= MaxAir && !under) OceanBus.Emit("air-refilled", null);
            // Only the horizontal distance to the fortress counts.
            bool inZone = fortress != null && new Vector2(p.x - fortress.Value.x, p.z - fortress.Value.z).magnitude < fortressRadius;
            // The event fires only when the zone state changes, checked before FortressWarning is
            // updated.
            if (inZone != FortressWarning) OceanBus.Emit("fortress-zone", inZone);
            FortressWarning = inZone;
            // Turrets engage only within 4 m of the surface. Because of the short-circuit, the
            // countdown is frozen while the diver is deeper.
            if (inZone && p.y > OceanWorld.Surface - 4f && (turretT -= dt) <= 0)
            {
                // Turrets fire at most once every 3 seconds.
                turretT = 3f;
                OceanBus.Emit("turret-fire", null);
                // The hit chance is 0.5 × TurretAccuracy, so 50% at 1 and certain from 2 up. The
                // knockback pushes the diver 8 units directly away from the fortress centre.
                if (UnityEngine.Random.value < 0.5f * TurretAccuracy) { OceanBus.Emit("turret-hit", null); Knockback?.Invoke((p - fortress.Value).normalized * 8f); }
            }
        }
    }

    // Barry the whale swims a wide loop; close to his back the diver is carried along.
    public sealed class OceanWhale
    {
        /// <summary>
        /// The previous position, used for the heading and for the carry displacement.
        /// </summary>
        Vector3 last;
        /// <summary>
        /// singT is the seconds of song left; -1 means silent.
        /// </summary>
        float singT = -1;
        public Transform Root { get; }
        public Vector3 Position => Root.position;
        public Vector3 Forward => Root.forward;
        public string State { get; private set; } = "swim";
        public bool Singing => singT > 0;
        public OceanWhale(Transform parent, bool mobile, Action<string> notice)
        {
            Root = new GameObject("Barry").transform; Root.SetParent(parent, false);
            Root.position = last = new Vector3(-300, 24, -280);
        }
        /// <summary>
        /// A song lasts 6 seconds.
        /// </summary>
        public void DebugSing() { singT = 6f; State = "sing"; OceanBus.Emit("whale-sing", Position); }
        public void Tick(float dt, Vector3 focus, Camera cam, bool inPlay, Action<Vector3> carry)
        {
            // At 0.01 rad per second one loop takes about 628 s. The circle has radius 160 around
            // (-300, 24, -280), and the height bobs ±4 three times per loop.
            float a = Time.time * 0.01f;
            var p = new Vector3(-300 + Mathf.Cos(a) * 160f, 24 + Mathf.Sin(a * 3f) * 4f, -280 + Mathf.Sin(a) * 160f);
            // d is the displacement since the last tick. The heading is skipped when d is near
            // zero, because LookRotation needs a non-zero vector.
            var d = p - last;
            if (d.sqrMagnitude > 1e-8f) Root.rotation = Quaternion.LookRotation(d);
            Root.position = p;
            // singT counts down only while positive, and State returns to "swim" when it runs out.
            if (singT > 0 && (singT -= dt) <= 0) State = "swim";
            // While in play and within 6 m of a point 4 m above the whale, the diver is handed the
            // whale's displacement for this tick.
            if (inPlay && Vector3.Distance(focus, p + Vector3.up * 4f) < 6f) carry?.Invoke(d);
            last = p;
        }
    }

    // Dolphin pods leap near the surface; swimming with a pod halves the air drain.
    public sealed class OceanDolphins
    {
        public sealed class Member { public Transform o; public string state = "swim"; public bool air; }
        public sealed class Pod { public Vector3 home; public List<Member> members = new List<Member>(); }
        readonly List<Pod> pods = new List<Pod>();
        public IEnumerable<Pod> Pods => pods;
        public int Count { get { int n = 0; foreach (var p in pods) n += p.members.Count; return n; } }
        /// <summary>
        /// Set to 0.5 while the diver is within 10 m of any dolphin, and 1 otherwise.
        /// </summary>
        public float AirDrainMultiplier { get; private set; } = 1f;
        public OceanDolphins(Transform root, Action<string> notice)
        {
            // Two pods at fixed homes with three members each, so Count is 6.
            foreach (var home in new[] { new Vector3(120, 36, 160), new Vector3(-420, 36, 60) })
            {
                var pod = new Pod { home = home };
                for (int i = 0; i < 3; i++) { var t = new GameObject("fauna-dolphin").transform; t.SetParent(root, false); pod.members.Add(new Member { o = t }); }
                pods.Add(pod);
            }
        }
        public void Tick(float dt, Vector3 focus, Vector3 camPos, bool inPlay, float storm, int range)
        {
            bool near = false;
            foreach (var pod in pods)
                for (int i = 0; i < pod.members.Count; i++)
                {
                    var m = pod.members[i];
                    // a sets the orbit angle, offset 0.6 rad per member. jump is a sine with a 2
                    // rad offset per member.
                    float a = Time.time * 0.3f + i * 0.6f, jump = Mathf.Sin(Time.time * 1.4f + i * 2f);
                    // A member is airborne only while jump is above 0.7, a short part of each
                    // cycle.
                    m.air = jump > 0.7f; m.state = m.air ? "jump" : "swim";
                    // On a 14 m circle, an airborne member rises at most 0.3 × 12 = 3.6 above home
                    // height; otherwise it sits 1.5 below.
                    m.o.position = pod.home + new Vector3(Mathf.Cos(a) * 14f, m.air ? (jump - 0.7f) * 12f : -1.5f, Mathf.Sin(a) * 14f);
                    if (inPlay && Vector3.Distance(focus, m.o.position) < 10f) near = true;
                }
            // The escort event fires only on the tick the diver comes near, while the multiplier
            // still holds 1 from the tick before.
            if (near && AirDrainMultiplier == 1f) OceanBus.Emit("dolphin-escort", true);
            AirDrainMultiplier = near ? 0.5f : 1f;
        }
    }

    // The view from orbit: the camera circles high over the sea, the dive point marked below.
    public sealed class OceanOrbit
    {
        readonly Camera cam;
        /// <summary>
        /// a grows by 0.05 rad per second, so one circle takes about 126 s.
        /// </summary>
        float a;
        public OceanOrbit(OceanData data, Camera cam, Action<string> notice) { this.cam = cam; }
        public bool Visible => OceanContext.Current != null && OceanContext.Current.OrbitView;
        /// <summary>
        /// Falls back to the world origin when there is no context.
        /// </summary>
        public Vector3 MarkerWorldPosition => OceanContext.Current?.Start ?? Vector3.zero;
        public string SelectedLabel => OceanText.Get("orbit.label");
        public void Tick(float dt)
        {
            a += dt * 0.05f;
            var m = MarkerWorldPosition;
            // The camera circles 900 m out and 1100 m above the marker while looking at it.
            cam.transform.position = m + new Vector3(Mathf.Cos(a) * 900f, 1100f, Mathf.Sin(a) * 900f);
            cam.transform.LookAt(m, Vector3.up);
        }
    }

    // The fortress guards patrol; one that sees the diver gives chase and fires its net up close.
    public sealed class OceanDivers
    {
        public sealed class Diver { public Transform t; public Vector3 home; public string State = "patrol"; public Vector3 Position => t.position; }
        readonly List<Diver> list = new List<Diver>();
        readonly Action<string> notice;
        /// <summary>
        /// A single net cooldown shared by all guards.
        /// </summary>
        float netT;
        public event Action NetHit;
        /// <summary>
        /// Netted and Alert are cleared on every Tick, so each is true only for the tick that set
        /// it.
        /// </summary>
        public bool Netted { get; private set; }
        public bool Alert { get; private set; }
        public float VisibilityMultiplier { get; set; } = 1f;
        public int Count => list.Count;
        public IEnumerable<Diver> List => list;
        public OceanDivers(Transform root, OceanAdventure adventure, Action<string> notice, bool mobile)
        {
            this.notice = notice;
            // Each guard node's position is both where the guard starts and its home.
            foreach (var n in (OceanContext.Current?.Data?.WorldNode ?? default)["guards"].Items)
            {
                var t = new GameObject("guard").transform; t.SetParent(root, false); t.position = n.Pos;
                list.Add(new Diver { t = t, home = n.Pos });
            }
        }
        public void Tick(float dt, Vector3 player, bool inPlay, bool night, bool lamp)
        {
            // The base sight is 18 m, halved at night without a lamp. With a multiplier of 1 at
            // night and no lamp, that is 9 m.
            float sight = 18f * VisibilityMultiplier * (night && !lamp ? 0.5f : 1f);
            Alert = false; Netted = false;
            foreach (var d in list)
            {
                float dist = Vector3.Distance(d.t.position, player);
                // Out of play or out of sight, a guard patrols back toward a point swinging ±10 m
                // along x from home, at 1.5 m/s.
                if (inPlay && dist < sight)
                {
                    // The alert notice fires only when a guard switches into the chase.
                    if (d.State != "chase") notice?.Invoke(OceanText.Get("guard.alert"));
                    d.State = "chase"; Alert = true;
                    d.t.position = Vector3.MoveTowards(d.t.position, player, dt * 3f);
                    // The net fires once the shared cooldown has run out and a chasing guard is
                    // within 3 m, then waits 4 s before it can fire again.
                    if (dist < 3f && (netT -= dt) <= 0) { netT = 4f; Netted = true; NetHit?.Invoke(); }
                }
                else { d.State = "patrol"; d.t.position = Vector3.MoveTowards(d.t.position, d.home + new Vector3(Mathf.Cos(Time.time * 0.2f) * 10f, 0, 0), dt * 1.5f); }
            }
        }
    }
}
