/*
 * Start binds the main camera and the avatar's CharacterController, records the spawn point, sets
 * up the villas and their lights, and adds mesh colliders to villa meshes that should collide. It
 * then starts three profiler recorders and, only when the command line carries --integration-qa,
 * runs the performance and shore audits one after the other. Each Update turns and moves the
 * player from input unless qa is set, places the chase camera unless cameraHeld is set, ticks the
 * villas, and appends a PerfFrame while recordPerformance is on. The universe HUD reads
 * Navigation, Location and Note. RunEpisodePhysicalPilot is a separate coroutine that never
 * finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalmeTra.Actions;
using CalmeTra.Episodes;
using Unity.Profiling;
using UnityEngine;

// The campus walk controller's main part: the scene's prefab instances, the player on the avatar's
// CharacterController with its camera, the villas and their doors and lights, and the audits' frames.
public partial class NovaWalk : MonoBehaviour
{
    /// <summary>
    /// house is the root that Start scans for villa meshes needing colliders and that
    /// BatchCampusWorld combines under.
    /// </summary>
    public GameObject house, avatar, barista, landscape, studioEquipment, coastalTerrain, exitParts, walkingRepairs, hillScenery, outdoorFixtures, accessRoads, staticVehicles, seaplanePier, relocatedPlantings, expandedTerrain, yachtMarina, marineActors, airportTerminal, airportVehicles, airportJets, airportPalms, airportRoad, airportValley, golfSpur, lawnRepair, shoreRepair;
    public GameObject[] villaBuildings, demoActors;
    /// <summary>
    /// Folder for screenshots; Capture does nothing while it is null.
    /// </summary>
    public string output;

    /// <summary>
    /// fall is the vertical speed in m/s that Step carries from frame to frame; spawn is the
    /// avatar's position at Start and the origin for the pilot's actors and benches.
    /// </summary>
    Camera cam; Transform player; CharacterController body; Vector3 spawn; float fall;
    /// <summary>
    /// qa stops input from moving the player and cameraHeld stops the chase camera; navigation is
    /// set only through EnableUniverseNavigation.
    /// </summary>
    bool qa, cameraHeld, performanceOptimized, first, navigation;
    bool actionInteractionConsumed, golfInteractionConsumed; object activeGolf; string note = "";
    VillaInfo[] villaData; CampusData campus; List<Renderer>[] interiorRenderers;
    readonly HashSet<string> villaSolids = new HashSet<string>();
    readonly List<Light> villaLights = new List<Light>();
    readonly List<PrivacyDoor> privacyDoors = new List<PrivacyDoor>();
    /// <summary>
    /// A running count; Update subtracts a snapshot taken before TickVillas to get one frame's door
    /// writes.
    /// </summary>
    float villaTick; int diagnosticDoorWrites;
    /// <summary>
    /// Frames are appended only while recordPerformance is true.
    /// </summary>
    readonly List<PerfFrame> perfFrames = new List<PerfFrame>(); bool recordPerformance; int perfGc0, perfGc1, perfGc2;
    ProfilerRecorder gcAllocRecorder, usedMemoryRecorder, drawRecorder;
    // The fountains' water effects; the code that builds them is not in this project.
    readonly List<Transform> liveJets = new List<Transform>(), liveFalls = new List<Transform>(), liveSplashes = new List<Transform>();
    readonly List<string> travelContacts = new List<string>();

    public void EnableUniverseNavigation() { navigation = true; }
    public bool Navigation => navigation;
    public string Location => player ? CampusRoom() : "";
    public string Note => note;
    /// <summary>
    /// Each collider name is kept once, in the order first touched; Contains makes each call a
    /// linear search of the list.
    /// </summary>
    public void RecordTravelContact(ControllerColliderHit hit) { if (!travelContacts.Contains(hit.collider.name)) travelContacts.Add(hit.collider.name); }
    /// <summary>
    /// Uses Unity's object-to-bool conversion, so this is true once Start has bound the player and
    /// its object still exists.
    /// </summary>
    public bool EpisodePilotReady => player;

    // The producer episodes done by the demo actors: an executor on each actor, a target for each
    // station of the catalog that the campus lacks, and the Director ticked each frame.
    public IEnumerator RunEpisodePhysicalPilot()
    {
        var catalog = JsonUtility.FromJson<EpisodeCatalog>(Resources.Load<TextAsset>("EpisodeCatalog").text);
        var executors = new List<NovaActorExecutor>();
        // Actors are paired with catalog entries by index; surplus entries on either side are left
        // out.
        for (int i = 0; i < catalog.actors.Length && i < demoActors.Length; i++)
        {
            var actor = demoActors[i];
            var capsule = actor.GetComponent<CharacterController>();
            // An existing controller is reused; one is added only when missing.
            if (!capsule) capsule = actor.AddComponent<CharacterController>();
            var executor = actor.AddComponent<NovaActorExecutor>();
            // The actor's first child, or null when it has none, is handed to Bind.
            executor.Bind(catalog.actors[i].id, capsule, actor.transform.childCount > 0 ? actor.transform.GetChild(0) : null, false);
            // Actors stand in a row 2.5 m apart, 3 m along +z from spawn: i = 0 at x − 2.5, i = 1
            // at x, i = 2 at x + 2.5.
            executor.ResetAt(spawn + new Vector3(i * 2.5f - 2.5f, 0, 3));
            executors.Add(executor);
        }
        // Collected once before placing, so benches placed below are not in this array and two
        // stations with the same id would each get one.
        var targets = FindObjectsByType<NovaActionTarget>(FindObjectsSortMode.None);
        for (int i = 0; i < catalog.stations.Length; i++)
            if (!targets.Any(t => t.targetId == catalog.stations[i].id)) PlaceTarget(catalog.stations[i].id, spawn + new Vector3(i * 3f - 3f, 0, 9));
        var director = new Director(catalog, new NovaEpisodeExecutor(executors), 7);
        director.Event += e => Debug.Log("EPISODE " + e);
        // Ticked with Time.time each frame until the coroutine is stopped or its object destroyed.
        while (true) { director.Tick(Time.time); yield return null; }
    }

    // A bench facing the spawn: the seat on the world layer, the approach in front of it.
    void PlaceTarget(string id, Vector3 at)
    {
        var target = new GameObject("Station " + id).AddComponent<NovaActionTarget>();
        // The 180° turn points the bench's local +z toward −z; for a bench at z + 9 the approach
        // at local z .8 lands at world z + 8.2, on the spawn side.
        target.transform.position = at; target.transform.rotation = Quaternion.Euler(0, 180, 0);
        var seat = GameObject.CreatePrimitive(PrimitiveType.Cube); seat.name = id + " seat"; seat.layer = 8;
        // A .45 m cube centred at .225 rests on the ground, so its top is at .45, where the pelvis
        // point sits.
        seat.transform.SetParent(target.transform, false); seat.transform.localPosition = new Vector3(0, .225f, 0); seat.transform.localScale = new Vector3(1.2f, .45f, .5f);
        target.targetId = id; target.support = seat.GetComponent<Collider>();
        target.seatPelvis = new GameObject("pelvis").transform; target.seatPelvis.SetParent(target.transform, false); target.seatPelvis.localPosition = new Vector3(0, .45f, 0);
        target.approach = new GameObject("approach").transform; target.approach.SetParent(target.transform, false); target.approach.localPosition = new Vector3(0, 0, .8f);
    }

    void Start()
    {
        cam = Camera.main;
        player = avatar.transform;
        body = avatar.GetComponent<CharacterController>();
        if (!body) body = avatar.AddComponent<CharacterController>();
        // With the centre at .9 the 1.8 m capsule runs from the avatar's pivot up, so the pivot
        // stands for the feet.
        body.height = 1.8f; body.radius = .3f; body.center = new Vector3(0, .9f, 0);
        avatar.AddComponent<NovaCollisionProbe>().owner = this;
        // Taken before anything moves the player.
        spawn = player.position;
        SetupVillas();
        SetupVillaLights();
        // Runs after SetupVillas, includes inactive children, and skips any mesh that already has
        // a collider of any kind.
        foreach (var f in house.GetComponentsInChildren<MeshFilter>(true))
            if (IsVillaMesh(f) && VillaCollides(f) && !f.GetComponent<Collider>()) f.gameObject.AddComponent<MeshCollider>();
        gcAllocRecorder = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame");
        usedMemoryRecorder = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "Total Used Memory");
        drawRecorder = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count");
        // Needs the exact argument; without it the audits never start.
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "--integration-qa") >= 0) StartCoroutine(Audits());
    }

    IEnumerator Audits()
    {
        yield return PerformanceAudit();
        yield return ShoreAudit();
        Debug.Log("NOVA_QA audits done");
    }

    void Update()
    {
        if (!player) return;
        // Taken before movement so mainMs covers the whole Update up to the PerfFrame.
        long clock = System.Diagnostics.Stopwatch.GetTimestamp();
        if (!qa)
        {
            // Raw axis input is −1, 0 or 1 for keys, so a held key turns 100° per second.
            player.Rotate(0, Input.GetAxisRaw("Horizontal") * 100f * Time.deltaTime, 0);
            // Walks at 1.8 m/s without re-facing, so backward input walks backward.
            Step(player.forward * Input.GetAxisRaw("Vertical"), Time.deltaTime, 1.8f, false);
        }
        if (!cameraHeld)
        {
            // The camera sits 4.5 m behind and 2.4 m above the feet, looking at a point 1.5 m
            // above them.
            cam.transform.position = player.position - player.forward * 4.5f + Vector3.up * 2.4f;
            cam.transform.LookAt(player.position + Vector3.up * 1.5f);
        }
        if (GameplayKeyDown(KeyCode.E)) note = "";
        // Snapshots the door-write count and start time so the PerfFrame holds only this frame's
        // villa work.
        int writes = diagnosticDoorWrites; long villas = System.Diagnostics.Stopwatch.GetTimestamp();
        TickVillas();
        // cpuMs, gpuMs, renderMs and doorsMs stay 0 in frames recorded here.
        if (recordPerformance) perfFrames.Add(new PerfFrame
        {
            frameMs = Time.unscaledDeltaTime * 1000f, mainMs = MillisecondsSince(clock), villasMs = MillisecondsSince(villas),
            gcBytes = gcAllocRecorder.LastValue, memoryBytes = usedMemoryRecorder.LastValue, drawCalls = drawRecorder.LastValue, doorWrites = diagnosticDoorWrites - writes
        });
    }

    bool GameplayKeyDown(KeyCode key) => Input.GetKeyDown(key);

    // Timed by timestamps, so that the frame's own timing allocates nothing for the GC counter it records.
    static float MillisecondsSince(long timestamp) => (System.Diagnostics.Stopwatch.GetTimestamp() - timestamp) * 1000f / System.Diagnostics.Stopwatch.Frequency;

    // One move of the player: along the direction at the speed (m/s), turned to face it if asked, with gravity.
    void Step(Vector3 direction, float dt, float speed, bool face)
    {
        if (face && direction.sqrMagnitude > .01f) player.rotation = Quaternion.LookRotation(direction);
        // Grounded frames reset to −1 m/s so each Move still pushes into the ground; off a ledge
        // the speed grows by 9.81 per second, reaching about −5.9 m/s after half a second.
        fall = body.isGrounded ? -1f : fall - 9.81f * dt;
        body.Move(direction * speed * dt + Vector3.up * fall * dt);
    }

    /// <summary>
    /// The controller is disabled so it does not undo the direct position write, and fall is zeroed
    /// so no earlier falling speed carries over.
    /// </summary>
    void Teleport(Vector3 p) { body.enabled = false; player.position = p; body.enabled = true; fall = 0; }

    void Capture(string label) { if (output != null) ScreenCapture.CaptureScreenshot(Path.Combine(output, label + ".png")); }

    // Static batching leaves out the villas, whose doors move and whose interiors switch.
    void BatchCampusWorld()
    {
        // Only active meshes are gathered, since no includeInactive flag is passed.
        StaticBatchingUtility.Combine(house.GetComponentsInChildren<MeshFilter>().Where(f => !IsVillaMesh(f)).Select(f => f.gameObject).ToArray(), house);
    }

    static float Percentile(IEnumerable<float> values, float q)
    {
        var sorted = values.OrderBy(v => v).ToArray();
        // Picks a rounded rank: 20 values at q = .95 give round(18.05) = 18, the 19th smallest; an
        // empty input gives 0.
        return sorted.Length == 0 ? 0 : sorted[Mathf.Clamp(Mathf.RoundToInt(q * (sorted.Length - 1)), 0, sorted.Length - 1)];
    }

    /// <summary>
    /// False when root is null or destroyed; true also when t is root itself, as IsChildOf counts a
    /// transform as its own child.
    /// </summary>
    static bool Under(Transform t, Transform root) => root && t.IsChildOf(root);

    [Serializable] class PerfFrame { public float frameMs, cpuMs, gpuMs, mainMs, renderMs, doorsMs, villasMs, drawCalls; public long gcBytes, memoryBytes; public int doorWrites; }
    [Serializable] class PerfRaw { public PerfFrame[] frames; }
    [Serializable] class PerfPhase
    {
        public string name; public int frames, gcCollections0, gcCollections1, gcCollections2;
        public float medianFrameMs, p95FrameMs, maximumFrameMs, medianCpuMs, medianGpuMs, medianMainMs, medianRenderMs, medianDoorsMs, medianVillasMs, averageDoorWrites;
        public long maximumGcBytes, maximumMemoryBytes, medianDrawCalls;
    }
    [Serializable] class PerfReceipt { public string device, measuredAt; public bool gcAllocationCounterAvailable, memoryCounterAvailable, drawCounterAvailable, cpuGpuMeasured; public int screenWidth, screenHeight; public PerfPhase[] phases; }
    [Serializable] class ShoreGround { public Vector3 probe, hit; public bool found; public string collider; }
    [Serializable] class ShoreProbe { public string label; public Vector3 from, to, actual; public float error; public bool grounded, passed; public string[] contacts; }
    [Serializable] class ShoreReceipt { public bool passed; public string mode; public ShoreProbe[] cases; public ShoreGround[] ground; public string[] colliders; }
    [Serializable] class VillaSet { public VillaInfo[] villas; }
    [Serializable] class VillaInfo { public string id, theme; public Vector3 position; public string[] solid, interior; public VillaDoorInfo[] doors; public VillaLight[] lights; }
    [Serializable] class VillaDoorInfo { public string name, room, pull; public bool bifold; }
    [Serializable] class VillaLight { public string name; public Vector3 position; public float[] color; }
    [Serializable] class CampusData { public PlantMove[] plantMoves, additionalPlantMoves; }
    [Serializable] class PlantMove { public string name; public Vector3 delta; }
    // A hinged or bifold door; open and target run from 0 (closed) to 1 (open, the authored pose).
    class PrivacyDoor { public string id, room; public Transform hinge, fold; public Vector3 doorway; public float closedAngle, open = 1, target = 1; }
}
