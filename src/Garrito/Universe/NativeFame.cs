/*
 * Builds an interactive scene with three views: a globe of creators and markets, a studio, and a
 * lab of 50 animated delta-robot cells. `Start` loads the bundled JSON catalog. It swaps in a
 * remote copy only if that copy passes `Valid` and lists the same creator ids in the same order.
 * It then builds all geometry, materials and the UI overlay before setting `Ready`. `Update` does
 * nothing until `Ready` is set. It then routes keyboard, mouse and touch input through the pointer
 * methods into globe rotation, lab orbit/zoom or raycast picking, and each frame it eases the
 * globe toward `globeTarget` or re-poses every robot rig. The fields `view` (0 globe, 1 studio, 2
 * lab), `labMode`, `selected` and `cell` are shared by the UI callbacks, `PositionCamera` and the
 * input code, and every public entry point range-checks them before use.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Garrito.Universe
{
    /// <summary>
    /// The globe/studio root and the lab root are parented under this component's transform. The
    /// key light, visitor and camera are created as separate root objects. Many loops hardcode 48
    /// creators and 50 robots, which `Valid` guarantees for any catalog that gets used.
    /// </summary>
    public sealed class NativeFame : MonoBehaviour
    {
        /// <summary>
        /// The environment variable, when set, overrides the built-in address. The property is
        /// evaluated on every access.
        /// </summary>
        private static string SceneUrl => System.Environment.GetEnvironmentVariable("GARRITO_FAME_SCENE_URL") ?? "https://scene-host.example/fame/scene.v1.json";
        private static readonly string[] Phases = { "Автор создаёт", "Публикации расходятся", "Аудитория вовлекается", "Люди приходят в мир" };
        /// <summary>
        /// Holds the moving transforms of one robot cell. `upper` has one arm per limb. `lower` and
        /// `joints` hold two entries per limb at index limb * 2 + side. `center` is the cell's
        /// position in lab space.
        /// </summary>
        private sealed class RobotRig
        {
            public Vector3 center;
            public Transform platform, stylus, signal;
            public readonly Transform[] upper = new Transform[3];
            /// <summary>
            /// Index 3, for example, is limb 1, side 1; `UpdateRobot` fills these in the same
            /// limb-then-side order.
            /// </summary>
            public readonly Transform[] lower = new Transform[6];
            public readonly Transform[] joints = new Transform[6];
        }
        /// <summary>
        /// Every material created at runtime that `OnDestroy` must release. `Surface` registers its
        /// own result, while `Picture` callers add theirs explicitly.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// `authorCards[i]` belongs to creator i and `socialNodes[i]` to channel i. `robotArms`
        /// holds each rig's moving platform, so its count is the number of built cells.
        /// </summary>
        private readonly List<Transform> robotArms = new List<Transform>(), authorCards = new List<Transform>(), socialNodes = new List<Transform>();
        private readonly List<Renderer> robotLamps = new List<Renderer>();
        private readonly List<RobotRig> robotRigs = new List<RobotRig>();
        /// <summary>
        /// Maps the collider of each author card, market dot or workbench to its catalog index so
        /// that `Pick` can turn a raycast hit into a selection.
        /// </summary>
        private readonly Dictionary<Collider, int> authorPicks = new Dictionary<Collider, int>();
        private readonly Dictionary<Collider, int> marketPicks = new Dictionary<Collider, int>();
        private readonly Dictionary<Collider, int> robotPicks = new Dictionary<Collider, int>();
        /// <summary>
        /// Parallel to `dataset.markets`: entry i is the group and label of market i.
        /// `SelectCreator` depends on this alignment to show only the selected creator's market
        /// label.
        /// </summary>
        private readonly List<Transform> marketGroups = new List<Transform>();
        private readonly List<GameObject> marketLabels = new List<GameObject>();
        private Material navy, purple, amethyst, gold, blue, white, glass, cyan, screen, labFloor, labMetal, labRubber, labWall;
        private Material[] portraits;
        private Transform globe, studio, socials, portal;
        private GameObject globeArea, labArea, directory, cellDirectory, profilePanel, labInfoPanel, labNavPanel, playbackPanel, labInspectPanel;
        private RawImage profileImage;
        private Text profileName, profileMeta, phaseText, modeText, labText;
        private Camera cameraView;
        private GameObject scalePoints;
        private Mesh scaleMesh;
        private FameDataset dataset;
        /// <summary>
        /// `selected` is a creator index in 0..47 and `cell` a robot index in 0..49; the public
        /// methods reject values outside these ranges.
        /// </summary>
        private int selected, cell;
        private int view;
        /// <summary>
        /// 0 overview, 1 walking visitor, 2 core display, 3 single robot, 4 distribution wall, as
        /// handled by `PositionCamera` and `SetLabMode`.
        /// </summary>
        private int labMode;
        /// <summary>
        /// Pivot for `OrbitLab` and `ZoomLab`. It is reset by `PositionCamera` and `InspectSide`
        /// whenever the camera is placed.
        /// </summary>
        private Vector3 labOrbitTarget;
        /// <summary>
        /// `pointerStart` decides whether a press became a drag; `pointerLast` yields the per-event
        /// movement delta.
        /// </summary>
        private Vector2 pointerLast, pointerStart;
        /// <summary>
        /// Zero means no pinch is in progress, so the first two-finger frame only records a
        /// distance.
        /// </summary>
        private float touchPinchDistance;
        /// <summary>
        /// `sceneElapsed` drives robot animation and restarts on `Replay`. `tourElapsed` counts
        /// toward the 18-second automatic creator advance.
        /// </summary>
        private float sceneElapsed, tourElapsed;
        private bool paused, tour, pointerDragging, pointerMoved;
        /// <summary>
        /// The globe's rotation is slerped toward this value every frame in the globe and studio
        /// views.
        /// </summary>
        private Quaternion globeTarget = Quaternion.identity;
        /// <summary>
        /// -1 stands for the mouse or for no active pointer.
        /// </summary>
        private int pointerFinger = -1;
        private bool scalePreview;
        /// <summary>
        /// Renderers whose material `SelectCreator` swaps to the selected portrait.
        /// </summary>
        private Renderer studioPortrait, phonePortrait;
        public VisitorMotor Visitor { get; private set; }
        public bool Ready { get; private set; }
        /// <summary>
        /// Stays "bundled" unless the downloaded catalog is accepted in `Start`.
        /// </summary>
        public string SceneSource { get; private set; } = "bundled";
        /// <summary>
        /// Both counts return 0 before the catalog has loaded instead of throwing.
        /// </summary>
        public int CreatorCount => dataset?.creators?.Length ?? 0;
        public int MarketCount => dataset?.markets?.Length ?? 0;
        public int LabCellCount => robotArms.Count;
        public int SelectedCreator => selected;
        public int SelectedCell => cell;
        public int View => view;
        public int LabMode => labMode;
        /// <summary>
        /// Each rig has six lower rods, so 50 cells give 300.
        /// </summary>
        public int LabRodCount => robotRigs.Count * 6;
        public bool ScalePreview => scalePreview;
        public Quaternion GlobeRotation => globe ? globe.localRotation : Quaternion.identity;
        public Vector3 LabCameraPosition => cameraView ? cameraView.transform.position : Vector3.zero;
        /// <summary>
        /// Reads only the first three elements; a shorter array throws `IndexOutOfRangeException`.
        /// </summary>
        private static Vector3 Position(float[] values) => new Vector3(values[0], values[1], values[2]);
        /// <summary>
        /// Accepts a catalog only with schema 1, id "fame" and exact counts of 16 markets, 48
        /// creators, 10 channels and 50 robots. A catalog with 47 creators, for example, is
        /// rejected. It also requires three-element desktop globe and lab-overview positions and
        /// positive drag rates.
        /// </summary>
        private static bool Valid(FameDataset value) => value != null && value.schemaVersion == 1 && value.id == "fame" &&
            value.markets?.Length == 16 && value.creators?.Length == 48 && value.channels?.Length == 10 && value.robots?.Length == 50 &&
            value.layout?.globeDesktop?.Length == 3 && value.layout.labOverviewDesktop?.Length == 3 &&
            value.controls != null && value.controls.globeDragRadiansPerPixel > 0 && value.controls.labDragRadiansPerPixel > 0;
        /// <summary>
        /// Portraits are loaded from bundled resources by creator id, so a remote catalog is usable
        /// only if position i carries the same id as the bundled one. Reordering alone therefore
        /// rejects it. This must run while `dataset` still holds the bundled catalog, and after
        /// `Valid` has guaranteed 48 entries.
        /// </summary>
        private bool RemotePortraitsAvailable(FameDataset remote)
        {
            for (int i = 0; i < 48; i++) if (remote.creators[i].id != dataset.creators[i].id) return false;
            return true;
        }

        /// <summary>
        /// Runs as a coroutine so the optional download and the avatar load can be awaited. Each
        /// early `yield break` leaves `Ready` false, which keeps `Update` inert.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            // Mobile targets 30 fps and other platforms 60. With vSync disabled, this target is
            // what limits the frame rate.
            Application.targetFrameRate = NativeDevice.Mobile ? 30 : 60; QualitySettings.vSyncCount = 0;
            TextAsset fallback = Resources.Load<TextAsset>("Native/fame");
            if (!fallback) { Debug.LogError("Fame catalog is missing"); yield break; }
            dataset = JsonUtility.FromJson<FameDataset>(fallback.text);
            // The bundled catalog must pass `Valid` first, so there is always a complete fallback
            // before any network access.
            if (!Valid(dataset)) { Debug.LogError("Fame scene fallback is missing or invalid"); yield break; }
            // The remote catalog is requested only in player builds; the editor always uses the
            // bundled file.
            if (!Application.isEditor)
            {
                using (var request = UnityWebRequest.Get(SceneUrl))
                {
                    // The request gives up after 4 seconds and follows no redirects, so a
                    // redirecting server simply leaves the bundled catalog in place.
                    request.timeout = 4; request.redirectLimit = 0;
                    yield return request.SendWebRequest();
                    // Anything other than a successful request with status 200 keeps the bundled
                    // data.
                    if (request.result == UnityWebRequest.Result.Success && request.responseCode == 200)
                    {
                        try
                        {
                            // Malformed JSON throws here, is logged as a warning, and leaves the
                            // bundled catalog in use.
                            FameDataset candidate = JsonUtility.FromJson<FameDataset>(request.downloadHandler.text);
                            // `Valid` is evaluated first and short-circuits, so
                            // `RemotePortraitsAvailable` only indexes candidates known to hold 48
                            // creators.
                            if (Valid(candidate) && RemotePortraitsAvailable(candidate)) { dataset = candidate; SceneSource = "server"; }
                        }
                        catch (System.Exception exception) { Debug.LogWarning("Fame scene fallback: " + exception.Message); }
                    }
                }
            }
            Debug.Log($"GARRITO_FAME_SCENE_SOURCE {SceneSource} schema={dataset.schemaVersion} creators={dataset.creators.Length} robots={dataset.robots.Length}");
            RenderSettings.fog = false;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            // Flat ambient light with fixed sky, equator and ground colours; together with the
            // single directional light below, this is the scene's whole lighting.
            RenderSettings.ambientSkyColor = new Color(.56f, .56f, .68f); RenderSettings.ambientEquatorColor = new Color(.40f, .43f, .53f); RenderSettings.ambientGroundColor = new Color(.25f, .28f, .36f);
            // Shadows are turned off on mobile, where soft shadows would cost frame time.
            var key = new GameObject("Fame key light").AddComponent<Light>(); key.type = LightType.Directional; key.intensity = 1.4f; key.color = new Color(1f, .84f, .67f); key.shadows = NativeDevice.Mobile ? LightShadows.None : LightShadows.Soft; key.transform.rotation = Quaternion.Euler(35f, -28f, 0f);
            // All shared materials must exist before the build methods run, because they pass
            // these fields straight into `Shape`, `Box` and `Ring`.
            navy = Surface("Midnight", new Color(.075f, .085f, .18f), .45f); purple = Surface("Fame violet", new Color(.24f, .17f, .39f), .6f); amethyst = Surface("Amethyst", new Color(.51f, .40f, .70f), .62f); gold = Surface("Fame gold", new Color(.97f, .73f, .36f), .72f); blue = Surface("Ocean blue", new Color(.17f, .35f, .56f), .52f); white = Surface("Soft white", new Color(.91f, .91f, .98f), .25f); glass = Surface("Studio glass", new Color(.30f, .42f, .62f), .82f); cyan = Surface("Signal cyan", new Color(.22f, .81f, .84f), .5f); screen = Surface("Dark screen", new Color(.035f, .04f, .09f), .75f);
            labFloor = Surface("Lab slate floor", new Color(.149f, .196f, .239f), .38f); labMetal = Surface("Lab brushed steel", new Color(.65f, .74f, .8f), .78f); labRubber = Surface("Lab black rubber", new Color(.047f, .071f, .102f), .16f); labWall = Surface("Lab blue wall", new Color(.094f, .224f, .283f), .7f);
            // Portrait i is the material for creator i and is reused by the globe cards, studio,
            // lab screens and robot phones. A single missing texture aborts the whole startup.
            portraits = new Material[48];
            for (int i = 0; i < 48; i++)
            {
                Texture2D texture = Resources.Load<Texture2D>($"Native/FamePortraits/{dataset.creators[i].id}"); if (!texture) { Debug.LogError("Missing Fame portrait: " + dataset.creators[i].id); yield break; }
                portraits[i] = Picture("Author " + dataset.creators[i].id, texture); materials.Add(portraits[i]);
            }
            globeArea = new GameObject("Fame globe and studio"); globeArea.transform.SetParent(transform, false);
            // Both roots are created before any geometry, because `Label` checks membership in
            // `labArea` even for globe labels.
            labArea = new GameObject("Garrito Lab · visual simulation"); labArea.transform.SetParent(transform, false);
            // `BuildGlobe` must run before `BuildStudio`, which repositions the globe on mobile.
            // `Physics.SyncTransforms` pushes the newly placed transforms to the physics scene
            // before any raycast.
            BuildGlobe(); BuildStudio(); BuildLab(); Physics.SyncTransforms();
            // Sets up a capsule 1.8 high and 0.3 in radius whose centre sits at half height, so
            // its base rests at the visitor's origin.
            Visitor = new GameObject("Fame lab visitor").AddComponent<VisitorMotor>(); var body = Visitor.GetComponent<CharacterController>(); body.height = 1.8f; body.center = Vector3.up * .9f; body.radius = .30f; body.stepOffset = .3f; body.minMoveDistance = 0f;
            Visitor.SpawnPoint = new Vector3(0, .3f, 18); Visitor.SpawnYaw = 0f; Visitor.SpawnPitch = 9f;
            // The visitor starts input-blocked and is disabled on the next line; only lab walk
            // mode enables it.
            Visitor.AllowGuidedWalk = false; Visitor.ResetVisitor(); Visitor.InputBlocked = true; Visitor.LeftMouseLook = true;
            cameraView = new GameObject("Fame camera").AddComponent<Camera>(); cameraView.tag = "MainCamera"; cameraView.clearFlags = CameraClearFlags.SolidColor; cameraView.backgroundColor = new Color(.035f, .04f, .105f); cameraView.fieldOfView = NativeDevice.Mobile ? 70 : 62; cameraView.nearClipPlane = .06f; cameraView.farClipPlane = 350; cameraView.gameObject.AddComponent<AudioListener>(); Visitor.View = cameraView; Visitor.enabled = false;
            UniverseAtmosphere.Grade(cameraView, false);
            // `SelectCreator(0)` runs while `view` is still 0, so it also computes the initial
            // `globeTarget`. `SetView(0)` then places the camera and panels.
            BuildUI(); yield return NativeAvatar.Load(Visitor); Ready = true; SelectCreator(0); SetView(0);
        }

        /// <summary>
        /// Clones the shared "PilotSurface" material with a colour and smoothness, and registers
        /// the clone for destruction in `OnDestroy`.
        /// </summary>
        private Material Surface(string name, Color color, float smooth)
        {
            Material material = new Material(Resources.Load<Material>("PilotSurface")) { name = name, color = color }; material.SetFloat("_Smoothness", smooth); materials.Add(material); return material;
        }
        /// <summary>
        /// Prefers the URP unlit shader so textures show at full brightness, and falls back to the
        /// surface material's shader. The texture is set both as `mainTexture` and as `_BaseMap`,
        /// the property URP shaders read. The caller must add the result to `materials`.
        /// </summary>
        private Material Picture(string name, Texture texture)
        {
            Shader unlit = Shader.Find("Universal Render Pipeline/Unlit");
            Material material = new Material(unlit ? unlit : Resources.Load<Material>("PilotSurface").shader) { name = name, color = Color.white, mainTexture = texture };
            material.SetTexture("_BaseMap", texture);
            return material;
        }
        /// <summary>
        /// Builds a primitive in the parent's local space. Unless `solid` is set, it removes the
        /// primitive's collider so that only intended objects can be picked or walked on. Unity
        /// defers `Destroy` to the end of the frame.
        /// </summary>
        private GameObject Shape(Transform parent, PrimitiveType primitive, string name, Vector3 position, Vector3 size, Material material, bool solid = false)
        {
            GameObject item = GameObject.CreatePrimitive(primitive); item.name = name; item.transform.SetParent(parent, false); item.transform.localPosition = position; item.transform.localScale = size;
            item.GetComponent<Renderer>().sharedMaterial = material; if (!solid) Destroy(item.GetComponent<Collider>()); return item;
        }
        private GameObject Box(Transform parent, string name, Vector3 p, Vector3 s, Material m, bool solid = false) => Shape(parent, PrimitiveType.Cube, name, p, s, m, solid);
        /// <summary>
        /// Unity's cylinder is 2 units tall, so the Y scale is half the span. For a = (0,0,0) and b
        /// = (0,4,0), the scale is 2 and the rod is 4 long, centred at (0,2,0).
        /// </summary>
        private void Line(Transform parent, string name, Vector3 a, Vector3 b, float width, Material material)
        { var item = Shape(parent, PrimitiveType.Cylinder, name, (a + b) * .5f, new Vector3(width, Vector3.Distance(a, b) * .5f, width), material, false); item.transform.up = (b - a).normalized; }
        /// <summary>
        /// Creates a rod with placeholder placement; `PlaceLink` gives it its real ends every time
        /// the rig is posed.
        /// </summary>
        private Transform Link(Transform parent, string name, Material material, float radius)
        { return Shape(parent, PrimitiveType.Cylinder, name, Vector3.zero, new Vector3(radius, 1f, radius), material, false).transform; }
        /// <summary>
        /// Same half-length rule as `Line`, but the rotation is applied in local space so the rod
        /// follows the parent cell.
        /// </summary>
        private static void PlaceLink(Transform link, Vector3 a, Vector3 b, float radius)
        {
            link.localPosition = (a + b) * .5f; link.localRotation = Quaternion.FromToRotation(Vector3.up, (b - a).normalized);
            link.localScale = new Vector3(radius, Vector3.Distance(a, b) * .5f, radius);
        }
        /// <summary>
        /// Draws a closed circle in the local XY plane, turned by `rotation` and shifted to
        /// `center`. With the default 80 segments, the points are 4.5 degrees apart.
        /// </summary>
        private LineRenderer Ring(Transform parent, string name, Vector3 center, float radius, float width, Material material, Quaternion rotation, int segments = 80)
        {
            var item = new GameObject(name); item.transform.SetParent(parent, false); var ring = item.AddComponent<LineRenderer>(); ring.useWorldSpace = false; ring.loop = true; ring.positionCount = segments; ring.sharedMaterial = material; ring.widthMultiplier = width; ring.numCornerVertices = 2; ring.numCapVertices = 2;
            for (int segment = 0; segment < segments; segment++) { float angle = segment * 2 * Mathf.PI / segments; ring.SetPosition(segment, center + rotation * new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0)); }
            return ring;
        }
        /// <summary>
        /// Text labels use the built-in font at size 64, scaled by `size * 0.08`. Lab labels given
        /// an identity rotation are turned 180 degrees about Y so that they read from the
        /// positive-Z side of the lab, where the visitor spawns.
        /// </summary>
        private void Label(Transform parent, string value, Vector3 position, float size, Color color, Quaternion rotation)
        {
            var item = new GameObject("Label · " + value); item.transform.SetParent(parent, false); item.transform.localPosition = position;
            item.transform.localRotation = parent.IsChildOf(labArea.transform) && rotation == Quaternion.identity ? Quaternion.Euler(0, 180, 0) : rotation;
            var text = item.AddComponent<TextMesh>(); text.text = value; text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); text.fontSize = 64; text.characterSize = size * .08f; text.anchor = TextAnchor.MiddleCenter; text.alignment = TextAlignment.Center; text.color = color; item.GetComponent<MeshRenderer>().sharedMaterial = text.font.material;
        }
        /// <summary>
        /// Linear search by id; it returns null when no market matches.
        /// </summary>
        private FameMarket Market(string id) => System.Array.Find(dataset.markets, market => market.id == id);
        /// <summary>
        /// Converts degrees to a point on a sphere of the given radius: longitude 0 lies on +X,
        /// latitude 90 on +Y. For example, lat 0, lon 90, radius 1 gives (0, 0, -1).
        /// </summary>
        private static Vector3 LatLon(float lat, float lon, float radius)
        {
            float y = lat * Mathf.Deg2Rad, x = lon * Mathf.Deg2Rad;
            return new Vector3(radius * Mathf.Cos(y) * Mathf.Cos(x), radius * Mathf.Sin(y), -radius * Mathf.Cos(y) * Mathf.Sin(x));
        }
        private void BuildGlobe()
        {
            // Placed at the desktop layout position; `BuildStudio` overrides it on mobile.
            Transform host = globeArea.transform; globe = new GameObject("Earth · 48 authors / 16 markets").transform; globe.SetParent(host, false); globe.localPosition = Position(dataset.layout.globeDesktop);
            // A sphere of scale 8.6 has radius 4.3, so the grid rings at 4.32 and the market dots
            // at 4.38 sit just above the surface.
            GameObject earth = Shape(globe, PrimitiveType.Sphere, "Earth · source texture", Vector3.zero, Vector3.one * 8.6f, blue, false);
            Texture2D texture = Resources.Load<Texture2D>("Native/fame-earth");
            Material textureMaterial = Picture("Fame Earth", texture);
            materials.Add(textureMaterial);
            earth.GetComponent<Renderer>().sharedMaterial = textureMaterial;
            Ring(globe, "Orbital gold ring", Vector3.zero, 5.10f, .036f, gold, Quaternion.Euler(74f, 11f, 17f));
            // Five latitude circles from -60 to 60 in steps of 30 degrees. At 60 degrees, for
            // example, the ring sits at height 4.32 × sin 60 ≈ 3.74 with radius 4.32 × cos 60 =
            // 2.16.
            for (int latitude = -60; latitude <= 60; latitude += 30) { float angle = latitude * Mathf.Deg2Rad; Ring(globe, "Latitude " + latitude, new Vector3(0, Mathf.Sin(angle) * 4.32f, 0), 4.32f * Mathf.Cos(angle), .014f, glass, Quaternion.Euler(90, 0, 0)); }
            // Twelve full vertical circles 15 degrees apart cover 180 degrees; each circle draws
            // two opposite meridians.
            for (int meridian = 0; meridian < 12; meridian++) Ring(globe, "Longitude " + meridian, Vector3.zero, 4.32f, .012f, glass, Quaternion.Euler(0, meridian * 15f, 0));
            for (int i = 0; i < dataset.markets.Length; i++)
            {
                // The group's local up is turned to point outward from the globe, so the beacon
                // and label stand out from the surface.
                FameMarket market = dataset.markets[i]; var group = new GameObject("Market · " + market.title).transform; group.SetParent(globe, false); group.localPosition = LatLon(market.lat, market.lon, 4.38f); group.localRotation = Quaternion.FromToRotation(Vector3.up, group.localPosition.normalized);
                var countryDot = Shape(group, PrimitiveType.Sphere, "Gold country dot", Vector3.zero, Vector3.one * .24f, gold, true);
                // Only the dot keeps its collider (`solid` is true), so a market can be picked by
                // its dot and nothing else.
                marketPicks[countryDot.GetComponent<Collider>()] = i;
                Shape(group, PrimitiveType.Cylinder, "Country beacon", new Vector3(0, .32f, 0), new Vector3(.035f, .35f, .035f), gold, false);
                Ring(group, "Country halo", Vector3.zero, .22f, .025f, gold, Quaternion.Euler(90, 0, 0), 32);
                // The label must be the group's last child, because the next line picks the label
                // by child order.
                Label(group, market.title.ToUpperInvariant(), new Vector3(0, 1.22f, 0), .54f, gold.color, Quaternion.Euler(90, 0, 0));
                marketGroups.Add(group); marketLabels.Add(group.GetChild(group.childCount - 1).gameObject);
            }
            var home = new Vector3[48]; var targets = new Vector3[48];
            // The ordinal counts earlier creators in the same market, and each one is offset by
            // (ordinal - 1) × 7 degrees of latitude and × 10 of longitude. The first creator in a
            // market lands at -7/-10, the second on the market, the third at +7/+10. Home and
            // start positions are unit vectors.
            for (int i = 0; i < 48; i++) { FameMarket market = Market(dataset.creators[i].market); int ordinal = 0; for (int previous = 0; previous < i; previous++) if (dataset.creators[previous].market == market.id) ordinal++; home[i] = LatLon(market.lat + (ordinal - 1) * 7, market.lon + (ordinal - 1) * 10, 1f).normalized; targets[i] = home[i]; }
            // Fixed-count repulsion on the unit sphere; each author is pulled
            // back toward its fixed country anchor.
            for (int iteration = 0; iteration < 160; iteration++)
            {
                // Each pass starts with a spring that moves every target 1.2% of the way back
                // toward its home.
                var adjustment = new Vector3[48];
                for (int i = 0; i < 48; i++) adjustment[i] = (home[i] - targets[i]) * .012f;
                for (int i = 0; i < 48; i++)
                    for (int j = i + 1; j < 48; j++)
                    {
                        // Only pairs closer than 0.29 on the unit sphere interact. A pair 0.19
                        // apart, for example, is pushed by (0.29 - 0.19) × 0.36 = 0.036 each, in
                        // opposite directions.
                        Vector3 delta = targets[i] - targets[j]; float distance = delta.magnitude; if (distance >= .29f) continue;
                        // The `Max` guard avoids dividing by zero; two coincident targets have a
                        // zero delta and so get no push.
                        Vector3 push = delta * ((.29f - distance) * .36f / Mathf.Max(.00001f, distance)); adjustment[i] += push; adjustment[j] -= push;
                    }
                // Renormalising keeps every target on the unit sphere after it moves. The layout
                // is deterministic for a given catalog.
                for (int i = 0; i < 48; i++) targets[i] = (targets[i] + adjustment[i]).normalized;
            }
            for (int i = 0; i < 48; i++)
            {
                FameMarket market = Market(dataset.creators[i].market);
                // The card floats at radius 5.12, about 0.8 above the surface. A thin tether links
                // it to its market point at radius 4.39.
                var mooring = targets[i] * 5.12f; Line(globe, "Market tether " + i, LatLon(market.lat, market.lon, 4.39f), mooring, .004f, amethyst);
                var card = new GameObject("Author card · " + dataset.creators[i].id).transform; card.SetParent(globe, false); card.localPosition = mooring;
                // The pick collider sits on the card root, because the child shapes below lose
                // their own colliders.
                var cardCollider = card.gameObject.AddComponent<BoxCollider>();
                cardCollider.size = new Vector3(.7f, .9f, .12f);
                authorPicks[cardCollider] = i;
                Box(card, "Phone frame", new Vector3(0, 0, -.04f), new Vector3(.66f, .86f, .05f), screen);
                // The portrait quad sits in front on local -Z. `Update` turns each card so that
                // its -Z side faces the camera.
                Shape(card, PrimitiveType.Quad, "Portrait", new Vector3(0, 0, -.07f), new Vector3(.58f, .73f, 1f), portraits[i]);
                Shape(card, PrimitiveType.Sphere, "Camera lens", new Vector3(0, .4f, -.07f), Vector3.one * .034f, gold);
                authorCards.Add(card);
            }
            // Future-scale preview: 5000 small triangles merged into one mesh, so it costs a
            // single renderer.
            scalePoints = new GameObject("Future scale · 5000 illustrative points"); scalePoints.transform.SetParent(globe, false);
            var vertices = new Vector3[15000]; var indices = new int[15000];
            for (int point = 0; point < 5000; point++)
            {
                // `verticalCos` runs evenly from just under 1 to just over -1 (point 0 gives
                // 0.9998), while the horizontal angle grows by a fixed step per point, spreading
                // the points evenly over the sphere.
                float verticalCos = 1f - (2f * (point + .5f) / 5000f), horizontal = point * 2.399963229728653f;
                Vector3 star = new Vector3(Mathf.Sqrt(1 - verticalCos * verticalCos) * Mathf.Sin(horizontal), verticalCos, Mathf.Sqrt(1 - verticalCos * verticalCos) * Mathf.Cos(horizontal));
                // `point % 5` staggers the points across five shells from radius 4.38 to 4.468.
                Vector3 center = star * (4.38f + (point % 5) * .022f);
                // Near the poles the point is almost parallel to up, the cross product collapses,
                // and +X is used as the tangent instead.
                Vector3 tangent = Vector3.Cross(star, Vector3.up).normalized; if (tangent.sqrMagnitude < .01f) tangent = Vector3.right;
                Vector3 biTangent = Vector3.Cross(star, tangent).normalized;
                // Three vertices per point give 15000 vertices, within the 65535 limit of Unity's
                // default 16-bit mesh index format.
                vertices[point * 3] = center + tangent * .025f; vertices[point * 3 + 1] = center - tangent * .025f; vertices[point * 3 + 2] = center + biTangent * .038f;
                indices[point * 3] = point * 3; indices[point * 3 + 1] = point * 3 + 1; indices[point * 3 + 2] = point * 3 + 2;
            }
            // The preview starts hidden; `ToggleScale` shows it.
            scaleMesh = new Mesh { name = "5000 future-scale triangles", vertices = vertices, triangles = indices }; scaleMesh.RecalculateNormals(); scalePoints.AddComponent<MeshFilter>().sharedMesh = scaleMesh; scalePoints.AddComponent<MeshRenderer>().sharedMaterial = gold; scalePoints.SetActive(false);
        }
        private void BuildStudio()
        {
            Transform host = globeArea.transform; studio = new GameObject("Studio author").transform; studio.SetParent(host, false); studio.localPosition = Position(dataset.layout.studioDesktop);
            Shape(studio, PrimitiveType.Cylinder, "Studio circular plinth", new Vector3(0, -1.7f, 0), new Vector3(3.4f, .11f, 3.4f), screen);
            Ring(studio, "Studio plinth rim", new Vector3(0, -1.56f, 0), 1.72f, .055f, gold, Quaternion.Euler(90, 0, 0));
            Box(studio, "Portrait metal frame", new Vector3(-.1f, .06f, -.18f), new Vector3(2.26f, 3.16f, .15f), gold);
            // Both studio screens start on portrait 0 and are swapped by `SelectCreator`.
            var portrait = Shape(studio, PrimitiveType.Quad, "Selected studio portrait", new Vector3(-.1f, .06f, -.27f), new Vector3(2.08f, 2.98f, 1f), portraits[0]);
            studioPortrait = portrait.GetComponent<Renderer>();
            Ring(studio, "Studio halo", new Vector3(-.1f, .06f, -.26f), 1.9f, .035f, gold, Quaternion.identity);
            Box(studio, "Publishing phone frame", new Vector3(1.33f, -.6f, 1f), new Vector3(.76f, 1.43f, .14f), screen);
            var phoneScreen = Shape(studio, PrimitiveType.Quad, "Publishing phone screen", new Vector3(1.33f, -.6f, .91f), new Vector3(.65f, 1.23f, 1f), portraits[0]);
            phonePortrait = phoneScreen.GetComponent<Renderer>();
            Label(studio, "СТУДИЯ АВТОРА", new Vector3(0, 2.32f, 0), .64f, gold.color, Quaternion.identity);
            socials = new GameObject("Ten social satellites").transform; socials.SetParent(host, false); socials.localPosition = Position(dataset.layout.socialsDesktop);
            for (int i = 0; i < dataset.channels.Length; i++)
            {
                // Ten channels spaced 36 degrees apart on a circle of radius 2.22, starting 0.2
                // radians in, with a small depth wave of sin(2θ) × 0.2.
                float angle = i * Mathf.PI * 2 / 10f + .2f; var node = new GameObject("Channel · " + dataset.channels[i].name).transform; node.SetParent(socials, false); node.localPosition = new Vector3(Mathf.Cos(angle) * 2.22f, Mathf.Sin(angle) * 2.22f, Mathf.Sin(angle * 2) * .2f);
                var disc = Shape(node, PrimitiveType.Cylinder, "Channel disc", Vector3.zero, new Vector3(.84f, .035f, .84f), screen);
                disc.transform.localRotation = Quaternion.Euler(90, 0, 0);
                // Channel rings alternate gold and cyan by even and odd index.
                Ring(node, "Channel ring", Vector3.zero, .42f, .035f, i % 2 == 0 ? gold : cyan, Quaternion.identity, 32);
                Label(node, dataset.channels[i].nativeMark, new Vector3(0, 0, -.08f), .9f, white.color, Quaternion.identity);
                Label(node, dataset.channels[i].name, new Vector3(0, -.63f, 0), .34f, white.color, Quaternion.identity);
                socialNodes.Add(node);
            }
            Label(socials, "10 СОЦИАЛЬНЫХ ПЛОЩАДОК", new Vector3(0, 3.15f, 0), .38f, amethyst.color, Quaternion.identity);
            portal = new GameObject("Garrito Universe portal").transform; portal.SetParent(host, false); portal.localPosition = Position(dataset.layout.portalDesktop);
            Ring(portal, "Universe gateway", Vector3.zero, 1.13f, .14f, cyan, Quaternion.identity);
            Shape(portal, PrimitiveType.Quad, "Gateway interior", new Vector3(0, 0, -.10f), new Vector3(2.0f, 2.0f, 1), labWall);
            Label(portal, "GARRITO", new Vector3(0, .1f, .02f), .55f, white.color, Quaternion.identity);
            Label(portal, "ВО ВСЕЛЕННУЮ", new Vector3(0, -1.48f, 0), .32f, cyan.color, Quaternion.identity);
            // The mobile layout replaces the positions and scales after all four groups are built.
            if (NativeDevice.Mobile)
            {
                globe.localPosition = Position(dataset.layout.globeMobile); globe.localScale = Vector3.one * dataset.layout.globeMobileScale;
                studio.localPosition = Position(dataset.layout.studioMobile); studio.localScale = Vector3.one * dataset.layout.studioMobileScale;
                socials.localPosition = Position(dataset.layout.socialsMobile); socials.localScale = Vector3.one * dataset.layout.socialsMobileScale;
                portal.localPosition = Position(dataset.layout.portalMobile); portal.localScale = Vector3.one * dataset.layout.portalMobileScale;
            }
            // The route endpoints are computed after the mobile override, so the routes follow
            // whichever layout is active.
            Vector3 publisher = studio.TransformPoint(new Vector3(1.33f, -.45f, 1.2f)), audience = portal.position;
            // Draws ten publishing routes from the studio phone to each channel and ten audience
            // routes from each channel to the portal.
            for (int i = 0; i < 10; i++) { Vector3 node = socialNodes[i].position; Line(host, "Publishing route " + i, publisher, node, .004f, amethyst); Line(host, "Audience route " + i, node, audience, .004f, cyan); }
        }
        private void BuildLab()
        {
            Transform host = labArea.transform;
            // The floor is solid so the visitor's character controller can stand on it.
            Box(host, "Lab floor · 34 × 49 metres", Position(dataset.layout.labFloorPosition), Position(dataset.layout.labFloorSize), labFloor, true);
            Box(host, "Rear video wall", new Vector3(0, 5.2f, -26), new Vector3(34, 10.5f, .4f), labRubber, true);
            // Side walls stand at x = ±17, each with columns and light strips every 6 units from z
            // = -23 to 17, eight per side.
            for (int side = -1; side <= 1; side += 2) { Box(host, "Side wall", new Vector3(side * 17, 1.9f, -2), new Vector3(.35f, 4, 48), labWall, true); for (int z = -23; z < 22; z += 6) { Box(host, "Wall column", new Vector3(side * 17, 4, z), new Vector3(.3f, 8, .3f), labRubber); Box(host, "Column light", new Vector3(side * 16.82f, 3, z), new Vector3(.025f, 5, .055f), cyan); } }
            foreach (int z in new[] { -22, -7, 8 }) { Box(host, "Open roof beam", new Vector3(0, 8, z), new Vector3(34, .25f, .25f), labRubber); Box(host, "Roof light", new Vector3(0, 7.83f, z), new Vector3(27, .035f, .1f), cyan); }
            for (int z = -23; z < 22; z += 2) Box(host, "Floor seam Z", new Vector3(0, .001f, z), new Vector3(33, .012f, .025f), screen);
            for (int x = -16; x < 17; x += 2) Box(host, "Floor seam X", new Vector3(x, .003f, -2), new Vector3(.025f, .01f, 48), screen);
            foreach (float x in new[] { -1.62f, 1.62f }) Box(host, "Central aisle light", new Vector3(x, .019f, 0), new Vector3(.035f, .014f, 40), cyan);
            Label(host, "GARRITO  /  CONTENT LAB", new Vector3(0, 9.05f, -25.72f), 1.1f, white.color, Quaternion.identity);
            Label(host, "48 CREATOR FEEDS", new Vector3(-10.8f, 7.8f, -25.70f), .47f, cyan.color, Quaternion.identity);
            Label(host, "01  GENERATE", new Vector3(0, 7.8f, -25.70f), .47f, cyan.color, Quaternion.identity);
            Label(host, "CONTENT DISTRIBUTION", new Vector3(10.8f, 7.8f, -25.70f), .47f, cyan.color, Quaternion.identity);
            for (int i = 0; i < 48; i++)
            {
                int side = i < 24 ? -1 : 1, local = i % 24;
                // Two 6 × 4 grids of feed screens, the left for creators 0–23 and the right for
                // 24–47. For i = 30: side 1, local 6, column 0, row 1, which gives x = 10.30 - 2.5
                // × 1.33 ≈ 6.98 and y = 3.69.
                float x = side * 10.30f + (local % 6 - 2.5f) * 1.33f, y = 2.4f + local / 6 * 1.29f;
                Box(host, "Creator feed frame " + i, new Vector3(x, y, -25.57f), new Vector3(1.25f, 1.16f, .18f), labRubber);
                // The quad is turned 180 degrees so it faces +Z into the lab rather than into the
                // wall.
                Shape(host, PrimitiveType.Quad, "Creator feed portrait " + dataset.creators[i].id, new Vector3(x, y, -25.45f), new Vector3(1.13f, 1.03f, 1), portraits[i]).transform.localRotation = Quaternion.Euler(0, 180, 0);
                Box(host, "Creator feed LED", new Vector3(x + .5f, y - .49f, -25.45f), new Vector3(.045f, .02f, .025f), cyan);
            }
            Box(host, "Garrito core display", new Vector3(0, 4.9f, -25.45f), new Vector3(7.6f, 5, .32f), labRubber);
            Shape(host, PrimitiveType.Sphere, "Garrito illuminated core", new Vector3(0, 5.65f, -24.9f), Vector3.one * 1.75f, cyan);
            for (int i = 0; i < 3; i++) Ring(host, "Garrito orbital control ring", new Vector3(0, 5.65f, -24.9f), 1.30f + i * .18f, .025f, i == 1 ? gold : cyan, Quaternion.Euler(i * 38f, i * 29f, 0), 80);
            Label(host, "A X I O M A", new Vector3(0, 3.9f, -25.20f), .82f, white.color, Quaternion.identity);
            Label(host, "СЦЕНАРИЙ → ВИДЕО → ПУБЛИКАЦИЯ", new Vector3(0, 3.02f, -25.20f), .46f, cyan.color, Quaternion.identity);
            Box(host, "Master control desk", new Vector3(0, .63f, -18.2f), new Vector3(13.8f, 1.25f, 3f), labRubber, true);
            Box(host, "Master control top", new Vector3(0, 1.29f, -18.2f), new Vector3(14f, .13f, 3.1f), white);
            Box(host, "Master control front", new Vector3(0, .8f, -16.66f), new Vector3(13.2f, .65f, .045f), labWall);
            Label(host, "GARRITO  /  MASTER CONTROL", new Vector3(0, .9f, -16.60f), .48f, white.color, Quaternion.identity);
            for (int station = 0; station < 8; station++)
            {
                float x = (station - 3.5f) * 1.54f;
                Box(host, "Desk monitor frame", new Vector3(x, 1.9f, -18.65f), new Vector3(1.35f, .86f, .12f), labRubber);
                // `station * 5 % 48` gives the eight monitors portraits 0, 5, 10 … 35.
                var monitor = Shape(host, PrimitiveType.Quad, "Desk feed", new Vector3(x, 1.9f, -18.575f), new Vector3(1.24f, .74f, 1), portraits[station * 5 % 48]); monitor.transform.localRotation = Quaternion.Euler(0, 180, 0);
                Box(host, "Monitor stand", new Vector3(x, 1.47f, -18.70f), new Vector3(.16f, .34f, .12f), screen);
                for (int slider = 0; slider < 5; slider++)
                {
                    Box(host, "Fader slot", new Vector3(x - .42f + slider * .21f, 1.365f, -17.75f), new Vector3(.04f, .02f, .45f), labRubber);
                    // `(station + slider) % 3` staggers the fader positions across three depths so
                    // the desks do not look uniform.
                    Box(host, "Fader", new Vector3(x - .42f + slider * .21f, 1.39f, -17.86f + (station + slider) % 3 * .10f), new Vector3(.13f, .035f, .065f), labMetal);
                    Box(host, "Control button", new Vector3(x - .42f + slider * .21f, 1.38f, -17.36f), new Vector3(.11f, .025f, .08f), slider % 2 == 0 ? cyan : gold);
                }
            }
            for (int rack = 0; rack < 3; rack++)
            {
                float x = -14 + rack * 1.35f;
                Box(host, "Server rack", new Vector3(x, 1.9f, -22.3f), new Vector3(1.14f, 3.8f, 2.2f), labRubber, true);
                for (int tray = 0; tray < 12; tray++) { Box(host, "Server tray", new Vector3(x, .3f + tray * .28f, -21.17f), new Vector3(1, .19f, .055f), labMetal); Box(host, "Server indicator", new Vector3(x + .39f, .31f + tray * .28f, -21.125f), new Vector3(.05f, .03f, .02f), cyan); }
            }
            Box(host, "Social distribution gateway", new Vector3(12.45f, 2.45f, -22.1f), new Vector3(4.6f, 4.9f, 2.9f), labWall, true);
            Label(host, "04  DISTRIBUTION", new Vector3(12.45f, 4.4f, -20.62f), .43f, white.color, Quaternion.identity);
            // Channel names are laid out in two columns and five rows; even indices are gold and
            // odd indices cyan.
            for (int i = 0; i < dataset.channels.Length; i++) Label(host, dataset.channels[i].name, new Vector3(11.38f + (i % 2) * 2.15f, 3.68f - (i / 2) * .52f, -20.60f), .34f, (i % 2 == 0 ? gold : cyan).color, Quaternion.identity);
            for (int row = 0; row < 5; row++)
                for (int column = 0; column < 10; column++)
                {
                    // The cell index runs row-major from 0 to 49, so rig, lamp and pick indices
                    // all equal the robot index in the catalog.
                    int index = row * 10 + column; float x = dataset.robots[index].x, z = dataset.robots[index].z;
                    // Creators are reused modulo 48, so cells 48 and 49 show creators 0 and 1
                    // again.
                    var cellObject = new GameObject($"R{index + 1:00} · {dataset.creators[index % 48].name}"); cellObject.transform.SetParent(host, false); cellObject.transform.localPosition = new Vector3(x, 0, z);
                    var bench = Box(cellObject.transform, "Workbench", new Vector3(0, .97f, 0), new Vector3(1.76f, .20f, 1.72f), white, true);
                    // The workbench is the cell's pick target; `Pick` turns a hit into
                    // `VisitCell`.
                    robotPicks[bench.GetComponent<Collider>()] = index;
                    Box(cellObject.transform, "Bench underframe", new Vector3(0, .84f, 0), new Vector3(1.64f, .12f, 1.60f), screen);
                    foreach (float bx in new[] { -.72f, .72f }) foreach (float bz in new[] { -.66f, .66f }) Box(cellObject.transform, "Bench leg", new Vector3(bx, .43f, bz), new Vector3(.07f, .84f, .07f), labMetal);
                    Box(cellObject.transform, "Robot platform", new Vector3(0, 1.125f, .06f), new Vector3(1.08f, .09f, 1.19f), screen);
                    foreach (float gx in new[] { -.48f, .48f }) { Box(cellObject.transform, "Gantry post", new Vector3(gx, 1.62f, -.44f), new Vector3(.075f, .99f, .08f), labRubber); Box(cellObject.transform, "Gantry foot", new Vector3(gx, 1.175f, -.44f), new Vector3(.17f, .045f, .20f), labMetal); }
                    Box(cellObject.transform, "Gantry overhead", new Vector3(0, 2.12f, .07f), new Vector3(1.06f, .12f, .94f), labRubber);
                    Box(cellObject.transform, "iPhone 16e", new Vector3(0, 1.192f, .19f), new Vector3(.362f, .036f, .671f), labRubber);
                    Box(cellObject.transform, "Phone metal rim", new Vector3(0, 1.175f, .19f), new Vector3(.375f, .012f, .680f), labMetal);
                    Shape(cellObject.transform, PrimitiveType.Quad, "Phone portrait", new Vector3(0, 1.212f, .19f), new Vector3(.325f, .602f, 1), portraits[index % 48]).transform.localRotation = Quaternion.Euler(90, 0, 0);
                    Box(cellObject.transform, "Phone camera island", new Vector3(0, 1.217f, -.082f), new Vector3(.106f, .006f, .026f), screen);
                    var rig = new RobotRig { center = new Vector3(x, 0, z) };
                    for (int limb = 0; limb < 3; limb++)
                    {
                        // The three limbs sit 120 degrees apart starting at -90 degrees, that is
                        // at -90, 30 and 150 degrees. `UpdateRobot` recomputes the same angles.
                        float angle = limb * Mathf.PI * 2 / 3 - Mathf.PI / 2;
                        Vector3 direction = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                        Vector3 motor = new Vector3(direction.x * .31f, 1.99f, .11f + direction.z * .31f);
                        Box(cellObject.transform, "Delta motor", motor + Vector3.up * .035f, new Vector3(.17f, .18f, .18f), labRubber);
                        Shape(cellObject.transform, PrimitiveType.Sphere, "Motor joint", motor, Vector3.one * .11f, labMetal);
                        rig.upper[limb] = Link(cellObject.transform, "Upper arm " + limb, labRubber, .059f);
                        // The rods and elbow spheres are created unplaced; `UpdateRobot` positions
                        // them.
                        for (int side = 0; side < 2; side++) { rig.lower[limb * 2 + side] = Link(cellObject.transform, "Silver delta rod " + limb + "/" + side, labMetal, .013f); rig.joints[limb * 2 + side] = Shape(cellObject.transform, PrimitiveType.Sphere, "Delta elbow joint", Vector3.zero, Vector3.one * .064f, labMetal).transform; }
                    }
                    rig.platform = Shape(cellObject.transform, PrimitiveType.Cylinder, "Moving platform", Vector3.zero, new Vector3(.20f, .023f, .20f), labRubber).transform;
                    rig.stylus = Shape(cellObject.transform, PrimitiveType.Cylinder, "Touch stylus", Vector3.zero, new Vector3(.028f, .067f, .028f), white).transform;
                    // The status light stays fixed at a bench corner and is the only renderer
                    // tracked in `robotLamps`.
                    rig.signal = Shape(cellObject.transform, PrimitiveType.Sphere, "Robot status light", new Vector3(.7f, 1.115f, .866f), Vector3.one * .054f, cyan).transform;
                    robotArms.Add(rig.platform); robotRigs.Add(rig); robotLamps.Add(rig.signal.GetComponent<Renderer>()); Label(cellObject.transform, "R-" + (index + 1).ToString("00"), new Vector3(-.66f, 1.08f, .91f), .20f, white.color, Quaternion.Euler(90, 0, 0));
                }
            // Every rig is posed once at time 0 so the lab looks correct before `Update` starts
            // animating it.
            for (int i = 0; i < 50; i++) UpdateRobot(i, 0);
        }
        /// <summary>
        /// Animates one delta robot over a 24-second loop made of four 6-second phases, then solves
        /// each limb's elbow by inverse kinematics. It must be called after `BuildLab` has filled
        /// `robotRigs`.
        /// </summary>
        private void UpdateRobot(int index, float elapsed)
        {
            RobotRig rig = robotRigs[index];
            // Each robot is offset by 0.73 s so neighbours move out of step. For index 2 at
            // elapsed 10: repeat = 11.46, phase 1, p ≈ 0.91.
            float repeat = (elapsed + index * .73f) % 24f; int phase = Mathf.FloorToInt(repeat / 6f); float p = repeat % 6f / 6f;
            // Phase 0 keeps these rest values. The target is built as (x, depth, height), so depth
            // ends up in Y and height in Z.
            float x = 0, height = .19f, depth = .28f;
            // Phase 1 sweeps x from -0.08 to 0.05 and Z from 0.02 to 0.31. The positive half of
            // sin(6πp) dips Y three times.
            if (phase == 1) { x = -.08f + .13f * p; height = .02f + .29f * p; depth = .205f + Mathf.Max(0, Mathf.Sin(p * Mathf.PI * 6)) * .075f; }
            // Phase 2 holds position while Y rises from 0.205 to 0.28 during the first quarter of
            // the phase.
            if (phase == 2) { x = .06f; height = .36f; depth = .205f + .075f * Mathf.Min(1f, p * 4); }
            // Phase 3 brings Z back from 0.37 to 0.08 with two dips in Y.
            if (phase == 3) { x = .055f; height = .37f - .29f * p; depth = .205f + Mathf.Max(0, Mathf.Sin(p * Mathf.PI * 4)) * .065f; }
            Vector3 target = new Vector3(x, depth, height);
            for (int limb = 0; limb < 3; limb++)
            {
                float angle = limb * Mathf.PI * 2 / 3 - Mathf.PI / 2;
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)), across = new Vector3(-Mathf.Sin(angle), 0, Mathf.Cos(angle));
                // Motors sit at height 0.91 in solver space. Adding the 1.08 offset used below
                // gives 1.99, the height of the motors built in `BuildLab`.
                Vector3 motor = new Vector3(direction.x * .31f, .91f, .11f + direction.z * .31f);
                // Each rod pair attaches 0.085 out from the platform centre along its limb
                // direction.
                Vector3 platformMan = target + direction * .085f;
                // The attachment point is split into `axial` along the limb, `vertical`, and
                // `lateral` across it, in the motor's frame.
                Vector3 local = platformMan - motor; float axial = Vector3.Dot(local, direction), vertical = local.y, lateral = Vector3.Dot(local, across);
                // The upper arm is 0.26 long and each rod 0.7. `projected` is the rod's length
                // within the arm's vertical plane once its lateral offset is removed. `knee` is
                // the law-of-cosines cosine at the motor between the upper arm and the line to the
                // attachment.
                float horizontal = Mathf.Sqrt(axial * axial + vertical * vertical), projected = Mathf.Sqrt(Mathf.Max(0, .7f * .7f - lateral * lateral)); float knee = (.26f * .26f + horizontal * horizontal - projected * projected) / (2 * .26f * horizontal);
                // The acos term is added to the line's angle, which picks the elbow solution above
                // that line. Clamping keeps `Acos` defined when the target is out of reach.
                float elbowAngle = Mathf.Atan2(vertical, axial) + Mathf.Acos(Mathf.Clamp(knee, -1f, 1f));
                Vector3 elbow = motor + direction * (.26f * Mathf.Cos(elbowAngle)) + Vector3.up * (.26f * Mathf.Sin(elbowAngle));
                PlaceLink(rig.upper[limb], Vector3.up * 1.08f + motor, Vector3.up * 1.08f + elbow, .059f);
                for (int side = 0; side < 2; side++)
                {
                    float railSide = side == 0 ? -1 : 1;
                    // The two rods run in parallel, 0.042 to either side of the limb along
                    // `across`, like a parallelogram linkage.
                    Vector3 knuckle = across * (.042f * railSide), elbowRail = Vector3.up * 1.08f + elbow + knuckle, manRail = Vector3.up * 1.08f + platformMan + knuckle;
                    PlaceLink(rig.lower[limb * 2 + side], elbowRail, manRail, .013f);
                    rig.joints[limb * 2 + side].localPosition = elbowRail;
                }
            }
            // The stylus hangs 0.044 below the moving platform.
            rig.platform.localPosition = Vector3.up * 1.08f + target;
            rig.stylus.localPosition = Vector3.up * 1.08f + target + Vector3.down * .044f;
        }
        /// <summary>
        /// Builds the screen overlay. Every panel `SetView` shows or hides is created here, so this
        /// must run before the first `SetView` or `SelectCreator`.
        /// </summary>
        private void BuildUI()
        {
            Transform overlay = NativeUI.Content(NativeUI.Canvas(transform));
            RectTransform header = NativeUI.Panel(overlay, new Vector2(18, -15), new Vector2(430, 91), new Vector2(0, 1), new Color(.055f, .045f, .13f, .94f));
            NativeUI.Text(header, "FAME · ПЛАНЕТА АВТОРОВ", new Vector2(14, -8), new Vector2(410, 32), 25);
            modeText = NativeUI.Text(header, "48 авторов · 16 рынков · нативная сцена", new Vector2(14, -51), new Vector2(410, 24), 16);
            RectTransform nav = NativeUI.Panel(overlay, new Vector2(-14, -15), new Vector2(780, 60), new Vector2(1, 1), new Color(.055f, .045f, .13f, .94f));
            NativeUI.Button(nav, "Глобус", new Vector2(8, -7), new Vector2(132, 47), () => SetView(0));
            NativeUI.Button(nav, "Студия", new Vector2(147, -7), new Vector2(132, 47), () => SetView(1));
            NativeUI.Button(nav, "Лаборатория", new Vector2(286, -7), new Vector2(172, 47), () => SetView(2));
            NativeUI.Button(nav, "Авторы / ячейки", new Vector2(465, -7), new Vector2(169, 47), ToggleDirectory);
            NativeUI.Button(nav, "В космос", new Vector2(642, -7), new Vector2(130, 47), () => NativeNavigation.Go("Universe"));
            // Leaves this scene through `OpenCalmeTra`.
            NativeUI.Button(NativeUI.Panel(overlay, new Vector2(16, -96), new Vector2(420, 60), new Vector2(0, 1)), "CalmeTra · войти в продюсерский центр", new Vector2(7, -6), new Vector2(406, 48), OpenCalmeTra);
            profilePanel = NativeUI.Panel(overlay, new Vector2(-16, -91), new Vector2(330, 326), new Vector2(1, 1), new Color(.075f, .07f, .18f, .94f)).gameObject;
            var portraitObject = new GameObject("Portrait", typeof(RectTransform), typeof(RawImage));
            portraitObject.transform.SetParent(profilePanel.transform, false);
            RectTransform portraitRect = (RectTransform)portraitObject.transform;
            portraitRect.pivot = new Vector2(0, 1); portraitRect.anchorMin = portraitRect.anchorMax = new Vector2(0, 1); portraitRect.anchoredPosition = new Vector2(14, -14); portraitRect.sizeDelta = new Vector2(94, 116);
            profileImage = portraitObject.GetComponent<RawImage>(); profileImage.raycastTarget = false;
            profileName = NativeUI.Text(profilePanel.transform, "", new Vector2(119, -14), new Vector2(200, 34), 21);
            profileMeta = NativeUI.Text(profilePanel.transform, "", new Vector2(119, -53), new Vector2(204, 148), 15);
            // (selected + 47) % 48 steps back with wrap-around: 0 goes to 47.
            NativeUI.Button(profilePanel.transform, "←", new Vector2(14, -197), new Vector2(75, 53), () => SelectCreator((selected + 47) % 48));
            NativeUI.Button(profilePanel.transform, "Следующий автор", new Vector2(96, -197), new Vector2(218, 53), () => SelectCreator((selected + 1) % 48));
            NativeUI.Button(profilePanel.transform, "Рынок →", new Vector2(14, -260), new Vector2(142, 48), NextMarket);
            NativeUI.Button(profilePanel.transform, "5000 точек", new Vector2(163, -260), new Vector2(151, 48), ToggleScale);
            // The content height fits 48 rows 49 pixels apart plus margin: 48 × 49 + 14 = 2366.
            // The list is shorter on mobile.
            RectTransform authors = NativeUI.ScrollPanel(overlay, new Vector2(-16, -426), new Vector2(385, NativeDevice.Mobile ? 276 : 430), 48 * 49 + 14, new Vector2(1, 1));
            directory = authors.parent.gameObject;
            for (int i = 0; i < 48; i++)
            {
                // `index` is copied per iteration because a C# `for` variable is shared by every
                // lambda that captures it; without the copy, every button would select 48.
                int index = i; FameCreator creator = dataset.creators[i]; FameMarket market = Market(creator.market);
                NativeUI.Button(authors, creator.number.ToString("00") + "  " + creator.name + "  ·  " + market.title, new Vector2(7, -7 - i * 49), new Vector2(369, 43), () => SelectCreator(index));
            }
            directory.SetActive(false);
            RectTransform cells = NativeUI.ScrollPanel(overlay, new Vector2(-16, -426), new Vector2(385, NativeDevice.Mobile ? 276 : 430), 50 * 49 + 14, new Vector2(1, 1));
            cellDirectory = cells.parent.gameObject;
            // Fifty cell rows with content height 50 × 49 + 14 = 2464, using the same
            // per-iteration copy for the click handler.
            for (int i = 0; i < 50; i++) { int index = i; NativeUI.Button(cells, "R" + (i + 1).ToString("00") + "  " + dataset.creators[i % 48].name, new Vector2(7, -7 - i * 49), new Vector2(369, 43), () => VisitCell(index)); }
            cellDirectory.SetActive(false);
            RectTransform player = NativeUI.Panel(overlay, new Vector2(16, 15), new Vector2(890, 85), new Vector2(0, 0), new Color(.055f, .045f, .13f, .91f));
            phaseText = NativeUI.Text(player, "", new Vector2(15, -10), new Vector2(860, 68), 16);
            RectTransform labInfo = NativeUI.Panel(overlay, new Vector2(-16, 15), new Vector2(460, 84), new Vector2(1, 0), new Color(.055f, .045f, .13f, .91f));
            labInfoPanel = labInfo.gameObject; labText = NativeUI.Text(labInfo, "", new Vector2(13, -9), new Vector2(434, 67), 15);
            RectTransform labModes = NativeUI.Panel(overlay, new Vector2(-16, 110), new Vector2(580, 60), new Vector2(1, 0), new Color(.055f, .045f, .13f, .94f));
            labNavPanel = labModes.gameObject;
            NativeUI.Button(labModes, "Обзор", new Vector2(8, -7), new Vector2(105, 47), () => SetLabMode(0));
            NativeUI.Button(labModes, "Прогулка", new Vector2(119, -7), new Vector2(117, 47), () => SetLabMode(1));
            NativeUI.Button(labModes, "Garrito", new Vector2(242, -7), new Vector2(103, 47), () => SetLabMode(2));
            NativeUI.Button(labModes, "Робот", new Vector2(351, -7), new Vector2(103, 47), () => SetLabMode(3));
            NativeUI.Button(labModes, "Соцсети", new Vector2(460, -7), new Vector2(112, 47), () => SetLabMode(4));
            RectTransform galleryMode = NativeUI.Panel(overlay, new Vector2(16, 110), new Vector2(390, 60), new Vector2(0, 0), new Color(.055f, .045f, .13f, .91f));
            playbackPanel = galleryMode.gameObject;
            NativeUI.Button(galleryMode, "Тур", new Vector2(8, -7), new Vector2(112, 47), ToggleTour); NativeUI.Button(galleryMode, "Пауза / пуск", new Vector2(126, -7), new Vector2(145, 47), TogglePause); NativeUI.Button(galleryMode, "Повтор", new Vector2(277, -7), new Vector2(105, 47), Replay);
            RectTransform inspect = NativeUI.Panel(overlay, new Vector2(-14, -85), new Vector2(420, 60), new Vector2(1, 1), new Color(.055f, .045f, .13f, .94f));
            labInspectPanel = inspect.gameObject;
            // Sides 0–3 map to front, right, back and left; `selectedSide` is copied for the same
            // capture reason.
            for (int i = 0; i < 4; i++) { int selectedSide = i; NativeUI.Button(inspect, new[] { "Спереди", "Справа", "Сзади", "Слева" }[i], new Vector2(7 + i * 81, -7), new Vector2(76, 47), () => InspectSide(selectedSide)); }
            NativeUI.Button(inspect, "Обойти", new Vector2(332, -7), new Vector2(81, 47), WalkToRobot);
        }

        public void OpenCalmeTra() { NativeNavigation.Go("NativeCalmeTra"); }
        /// <summary>
        /// In the lab, this toggles the cell list; elsewhere it toggles the author list. In both
        /// cases the other list is closed so that only one is open at a time.
        /// </summary>
        private void ToggleDirectory() { bool lab = view == 2; GameObject target = lab ? cellDirectory : directory; target.SetActive(!target.activeSelf); (lab ? directory : cellDirectory).SetActive(false); }
        /// <summary>
        /// Out-of-range indices are ignored. Picking a different creator restarts the scene timers
        /// through `Replay`, while picking the same one does not. `globeTarget` is recomputed only
        /// in the globe and studio views.
        /// </summary>
        public void SelectCreator(int index)
        {
            if (index < 0 || index >= 48) return;
            if (index != selected) Replay(); selected = index; FameCreator creator = dataset.creators[index]; FameMarket market = Market(creator.market);
            // The portrait texture is fetched from resources again on each selection rather than
            // taken from the portrait material.
            profileImage.texture = Resources.Load<Texture2D>($"Native/FamePortraits/{creator.id}"); profileName.text = creator.name;
            profileMeta.text = creator.handle + "\n" + market.title + " · " + market.city + "\n" + creator.niche + "\n" + creator.audience;
            studioPortrait.sharedMaterial = portraits[index]; phonePortrait.sharedMaterial = portraits[index];
            // Only the selected creator's market label stays visible.
            for (int i = 0; i < marketLabels.Count; i++) marketLabels[i].SetActive(dataset.markets[i].id == creator.market);
            // Builds the rotation that moves the market's direction to nearly -Z, slightly raised,
            // so the market turns toward the camera, which stands on the -Z side.
            if (view < 2) { Vector3 location = LatLon(market.lat, market.lon, 1f); globeTarget = Quaternion.FromToRotation(location, new Vector3(0, .05f, -1).normalized); }
            // While the scale preview is on, every card except the selected one is hidden.
            for (int i = 0; i < authorCards.Count; i++) authorCards[i].gameObject.SetActive(!scalePreview || i == selected);
            directory.SetActive(false);
        }
        /// <summary>
        /// Selects the first creator listed for the market. A market with no creators changes
        /// nothing.
        /// </summary>
        public void SelectMarket(int index)
        {
            if (index < 0 || index >= MarketCount) return;
            string marketId = dataset.markets[index].id; int creatorIndex = System.Array.FindIndex(dataset.creators, creator => creator.market == marketId);
            if (creatorIndex >= 0) SelectCreator(creatorIndex);
        }
        /// <summary>
        /// Moves to the next market with wrap-around, so index 15 goes to 0. If the current market
        /// is not found, `FindIndex` returns -1 and the result is market 0.
        /// </summary>
        private void NextMarket() { int marketIndex = System.Array.FindIndex(dataset.markets, market => market.id == dataset.creators[selected].market); SelectMarket((marketIndex + 1) % MarketCount); }
        /// <summary>
        /// Accepts only 0 to 2. It cancels any drag and closes both lists, and every call leaves
        /// the visitor disabled and input-blocked. Entering the lab respawns the visitor at (0,
        /// 0.3, 18) and resets to overview mode.
        /// </summary>
        public void SetView(int target)
        {
            if (target < 0 || target > 2) return; pointerDragging = false; pointerFinger = -1; view = target; directory.SetActive(false); cellDirectory.SetActive(false);
            globeArea.SetActive(view != 2); labArea.SetActive(view == 2); Visitor.enabled = false; Visitor.InputBlocked = true;
            if (view == 2) { Visitor.SpawnPoint = new Vector3(0, .3f, 18); Visitor.ResetVisitor(); labMode = 0; }
            PositionCamera();
            profilePanel.SetActive(view != 2); labInfoPanel.SetActive(view == 2); labNavPanel.SetActive(view == 2); playbackPanel.SetActive(view != 2); labInspectPanel.SetActive(view == 2 && labMode == 3);
            if (view == 2) labText.text = "Garrito Lab · 50 параллельных роботов с iPhone\n48 портретов · пульт · 10 каналов · визуальная модель";
            modeText.text = view == 0 ? "Глобус · 48 авторов · 16 рынков" : view == 1 ? "Студия · путь одной истории" : "Лаборатория · визуальная модель 50 ячеек";
            UpdateFooter();
        }
        /// <summary>
        /// Places the camera for the current view and lab mode. It is called every frame in the
        /// globe and studio views, so the camera there cannot be moved by the user.
        /// </summary>
        private void PositionCamera()
        {
            if (!cameraView) return;
            Vector3 position = Vector3.zero, target = Vector3.zero;
            if (view == 0)
            {
                float[] values = NativeDevice.Mobile ? dataset.layout.globeCameraMobile : dataset.layout.globeCameraDesktop;
                // The camera's Z distance is at least 29 on mobile and 17.5 on desktop. A layout
                // value of 10 on desktop, for example, gives z = -17.5, and 20 gives -20.
                position = Position(values); position.z = -Mathf.Max(values[2], NativeDevice.Mobile ? 29f : 17.5f);
                target = NativeDevice.Mobile ? new Vector3(0, -.9f, 0) : new Vector3(-.4f, .1f, 0);
            }
            else if (view == 1) { position = new Vector3(1.5f, 1.9f, -8.0f); target = new Vector3(1.2f, -.2f, 0); }
            else if (labMode == 0)
            {
                position = Position(NativeDevice.Mobile ? dataset.layout.labOverviewMobile : dataset.layout.labOverviewDesktop); target = Position(dataset.layout.labOverviewTarget);
            }
            else if (labMode == 2) { position = new Vector3(0, 2.8f, -13.7f); target = new Vector3(0, 3.8f, -23.8f); }
            else if (labMode == 3) { float rx = dataset.robots[cell].x, rz = dataset.robots[cell].z; position = new Vector3(rx + 1, 2.25f, rz + 2.5f); target = new Vector3(rx, 1.58f, rz + .12f); }
            else if (labMode == 4) { position = new Vector3(8.4f, 2.9f, -16.2f); target = new Vector3(12.35f, 2.5f, -22); }
            // The lab uses a wider field of view (58 on mobile, 48 on desktop) than the other
            // views (42).
            cameraView.fieldOfView = view == 2 ? (NativeDevice.Mobile ? 58 : 48) : 42;
            // Walk mode leaves the camera to the visitor. Every other case also resets the orbit
            // pivot so that later drags and zooms turn around the new target.
            if (view != 2 || labMode != 1) { labOrbitTarget = target; cameraView.transform.SetPositionAndRotation(position, Quaternion.LookRotation(target - position)); }
        }
        /// <summary>
        /// Works only inside the lab and for modes 0 to 4. Only mode 1 enables the visitor and
        /// unblocks its input, and the inspect panel is shown only in mode 3.
        /// </summary>
        public void SetLabMode(int mode)
        {
            if (view != 2 || mode < 0 || mode > 4) return; pointerDragging = false; pointerFinger = -1; labMode = mode; Visitor.enabled = mode == 1; Visitor.InputBlocked = mode != 1; PositionCamera(); labInspectPanel.SetActive(mode == 3);
            labText.text = mode == 3 ? "R" + (cell + 1).ToString("00") + " · " + dataset.creators[cell % 48].name + "\nПараллельный манипулятор и iPhone" : mode == 2 ? "Garrito · генерация и пульт управления" : mode == 1 ? "Прогулка · WASD / Shift, на телефоне — джойстик" : mode == 0 ? "Обзор · 50 роботов, 48 экранов, главный пульт" : "Дистрибуция · 10 площадок · модель процесса";
        }
        /// <summary>
        /// The chosen cell is remembered in any view, but the visitor is moved only inside the lab.
        /// It is placed 1.25 in front of the bench, facing -Z (yaw 180), before the robot close-up
        /// opens.
        /// </summary>
        public void VisitCell(int index)
        {
            if (index < 0 || index >= 50) return; cell = index; cellDirectory.SetActive(false); if (view != 2) return;
            float x = dataset.robots[index].x, z = dataset.robots[index].z;
            Visitor.SpawnPoint = new Vector3(x, .3f, z + 1.25f); Visitor.SpawnYaw = 180; Visitor.SpawnPitch = 12; Visitor.ResetVisitor(); SetLabMode(3);
        }
        /// <summary>
        /// Side 0 puts the camera on the +Z side of the robot, 1 on +X, 2 on -Z, 3 on -X. Side 1 on
        /// mobile, for example, gives offset (3.7, 0.64, ≈0). When the mode changes, `SetLabMode`
        /// places the camera first and this position then overrides it.
        /// </summary>
        public void InspectSide(int side)
        {
            if (view != 2 || side < 0 || side > 3) return; if (labMode != 3) SetLabMode(3);
            FameRobot robot = dataset.robots[cell]; float angle = side * Mathf.PI * .5f;
            float distance = NativeDevice.Mobile ? 3.7f : 2.8f;
            labOrbitTarget = new Vector3(robot.x, 1.58f, robot.z + .1f);
            Vector3 offset = new Vector3(Mathf.Sin(angle) * distance, .64f, Mathf.Cos(angle) * distance);
            cameraView.transform.SetPositionAndRotation(labOrbitTarget + offset, Quaternion.LookRotation(-offset));
        }
        /// <summary>
        /// Spawns the visitor in front of the current cell and switches to walk mode, which hands
        /// the camera over to the visitor.
        /// </summary>
        public void WalkToRobot()
        {
            if (view != 2) return; FameRobot robot = dataset.robots[cell];
            Visitor.SpawnPoint = new Vector3(robot.x, .3f, robot.z + 1.25f); Visitor.SpawnYaw = 180; Visitor.SpawnPitch = 12; Visitor.ResetVisitor(); SetLabMode(1);
        }
        /// <summary>
        /// Switching the tour either way restarts its 18-second countdown.
        /// </summary>
        public void ToggleTour() { tour = !tour; tourElapsed = 0; }
        public void TogglePause() { paused = !paused; }
        public void Replay() { sceneElapsed = 0; tourElapsed = 0; }
        /// <summary>
        /// Works in any view. It keeps the card visibility consistent with the rule `SelectCreator`
        /// applies.
        /// </summary>
        public void ToggleScale() { scalePreview = !scalePreview; scalePoints.SetActive(scalePreview); UpdateFooter(); for (int i = 0; i < authorCards.Count; i++) authorCards[i].gameObject.SetActive(!scalePreview || i == selected); }
        private void UpdateFooter()
        {
            // Guarded because `phaseText` exists only after `BuildUI`.
            if (!phaseText) return;
            if (view == 2) phaseText.text = "Тяни мышью для обзора, колесо — приблизить; «Прогулка» — войти внутрь, WASD / Shift. На телефоне — жесты и джойстик. Роботы показаны как визуальная модель.";
            else phaseText.text = "Поверни глобус в любую сторону; нажми на портрет или страну. " + (scalePreview ? "5000 точек — будущий сценарий масштаба, не действующие аккаунты." : "48 исходных авторов; фактические охваты не заявлены.");
        }

        /// <summary>
        /// The drag is multiplied on the left, so it rotates about the parent's fixed axes
        /// (screen-aligned) rather than the globe's current axes. At 0.005 rad per pixel, for
        /// example, a 100-pixel drag turns the globe about 28.6 degrees.
        /// </summary>
        public void RotateGlobe(Vector2 delta)
        {
            float angle = dataset.controls.globeDragRadiansPerPixel * Mathf.Rad2Deg;
            globeTarget = Quaternion.Euler(-delta.y * angle, delta.x * angle, 0) * globeTarget;
        }
        /// <summary>
        /// Converts the camera offset from the pivot to spherical angles, applies the drag, and
        /// clamps the polar angle to the catalog limits. The radius is kept, so orbiting never
        /// changes distance. A camera sitting on the pivot is left alone.
        /// </summary>
        public void OrbitLab(Vector2 delta)
        {
            Vector3 offset = cameraView.transform.position - labOrbitTarget;
            float radius = offset.magnitude; if (radius < .001f) return;
            float azimuth = Mathf.Atan2(offset.x, offset.z) - delta.x * dataset.controls.labDragRadiansPerPixel;
            float polar = Mathf.Clamp(Mathf.Acos(Mathf.Clamp(offset.y / radius, -1, 1)) - delta.y * dataset.controls.labDragRadiansPerPixel, dataset.controls.labMinPolar, dataset.controls.labMaxPolar);
            offset = new Vector3(Mathf.Sin(polar) * Mathf.Sin(azimuth), Mathf.Cos(polar), Mathf.Sin(polar) * Mathf.Cos(azimuth)) * radius;
            cameraView.transform.SetPositionAndRotation(labOrbitTarget + offset, Quaternion.LookRotation(-offset));
        }
        private void ZoomLab(float wheel)
        {
            if (view != 2 || labMode == 1 || Mathf.Abs(wheel) < .001f) return;
            Vector3 offset = cameraView.transform.position - labOrbitTarget;
            // Overview distance is clamped between 12 and 95 and the robot close-up between the
            // catalog limits. The other modes use the catalog minimum and 22.
            float minimum = labMode == 0 ? 12 : dataset.controls.labZoomMin, maximum = labMode == 0 ? 95 : labMode == 3 ? dataset.controls.labZoomMax : 22;
            // Each wheel unit moves the camera 0.6 closer, so at distance 30 one notch gives 29.4.
            // The look direction is unchanged.
            float distance = Mathf.Clamp(offset.magnitude - wheel * .6f, minimum, maximum);
            cameraView.transform.SetPositionAndRotation(labOrbitTarget + offset.normalized * distance, Quaternion.LookRotation(-offset));
        }
        /// <summary>
        /// Casts up to 500 units from the screen point. In the globe and studio views, author cards
        /// are checked before market dots; in the lab, a bench opens its cell, except in walk mode.
        /// </summary>
        private void Pick(Vector2 screenPoint)
        {
            if (!Physics.Raycast(cameraView.ScreenPointToRay(screenPoint), out RaycastHit hit, 500)) return;
            if (view < 2)
            {
                // Hits on the far side of the globe are rejected without
                // disabling the collider.
                if (Vector3.Dot(hit.point - globe.position, cameraView.transform.position - globe.position) < 0) return;
                if (authorPicks.TryGetValue(hit.collider, out int creator)) SelectCreator(creator);
                else if (marketPicks.TryGetValue(hit.collider, out int market)) SelectMarket(market);
            }
            else if (labMode != 1 && robotPicks.TryGetValue(hit.collider, out int robot)) VisitCell(robot);
        }
        /// <summary>
        /// Presses in walk mode or over a UI element do not start a drag, so buttons never also
        /// rotate the globe. The mouse passes -1, which is the id the event system uses for the
        /// left mouse button.
        /// </summary>
        private void BeginPointer(Vector2 position, int finger)
        {
            if (view == 2 && labMode == 1) return;
            if (EventSystem.current && EventSystem.current.IsPointerOverGameObject(finger)) return;
            pointerDragging = true; pointerMoved = false; pointerFinger = finger; pointerStart = pointerLast = position;
        }
        private void MovePointer(Vector2 position)
        {
            if (!pointerDragging) return;
            // A press counts as a drag only after it moves more than 5 pixels from where it
            // started (25 squared) and stays a drag from then on. `pointerLast` is updated first,
            // so the first few pixels are never applied.
            Vector2 delta = position - pointerLast; pointerLast = position; pointerMoved |= (position - pointerStart).sqrMagnitude > 25;
            if (!pointerMoved) return;
            if (view < 2) RotateGlobe(delta); else OrbitLab(delta);
        }
        /// <summary>
        /// A press released without crossing the drag threshold counts as a tap and is treated as a
        /// pick.
        /// </summary>
        private void EndPointer(Vector2 position)
        {
            if (!pointerDragging) return;
            if (!pointerMoved) Pick(position); pointerDragging = false; pointerFinger = -1;
        }
        private void HandlePointer()
        {
            if (NativeDevice.Mobile)
            {
                // Two or more fingers always mean pinch zoom and cancel any drag. The first frame
                // only records the distance. Afterwards, a 100-pixel spread becomes a wheel value
                // of 5, which moves the camera 3 units.
                if (Input.touchCount >= 2)
                {
                    pointerDragging = false; pointerFinger = -1;
                    Vector2 a = Input.GetTouch(0).position, b = Input.GetTouch(1).position;
                    float distance = Vector2.Distance(a, b);
                    if (touchPinchDistance > 0) ZoomLab((distance - touchPinchDistance) * .05f);
                    touchPinchDistance = distance; return;
                }
                touchPinchDistance = 0;
                if (Input.touchCount == 0) return;
                Touch touch = Input.GetTouch(0);
                // Only the finger that began the press can move or end it; other fingers' events
                // are ignored.
                if (touch.phase == TouchPhase.Began) BeginPointer(touch.position, touch.fingerId);
                else if (touch.fingerId == pointerFinger && touch.phase == TouchPhase.Moved) MovePointer(touch.position);
                else if (touch.fingerId == pointerFinger && (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)) EndPointer(touch.position);
                return;
            }
            // Down, hold and up are checked in this order, so a click and release within one frame
            // still ends as a pick. The scroll value is passed on every frame and `ZoomLab`
            // discards it outside the lab.
            if (Input.GetMouseButtonDown(0)) BeginPointer(Input.mousePosition, -1);
            if (Input.GetMouseButton(0)) MovePointer(Input.mousePosition);
            if (Input.GetMouseButtonUp(0)) EndPointer(Input.mousePosition);
            ZoomLab(Input.mouseScrollDelta.y);
        }
        private void Update()
        {
            // Nothing runs until `Start` has finished; an aborted startup never becomes ready.
            if (!Ready) return;
            if (!paused)
            {
                // Pausing freezes both robot animation and the tour timer.
                sceneElapsed += Time.deltaTime;
                if (tour && view < 2)
                { tourElapsed += Time.deltaTime; if (tourElapsed >= 18) { tourElapsed = 0; SelectCreator((selected + 1) % 48); } }
            }
            // ESC closes the local author directory first; only then is it
            // allowed to leave The Fame Universe.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (directory.activeSelf || cellDirectory.activeSelf) { directory.SetActive(false); cellDirectory.SetActive(false); }
                else NativeNavigation.Go("Universe");
            }
            if (Input.GetKeyDown(KeyCode.Tab)) ToggleDirectory();
            if (Input.GetKeyDown(KeyCode.G)) SetView(0);
            // S is ignored while the visitor is enabled so that walking backward does not switch
            // to the studio.
            if (Input.GetKeyDown(KeyCode.S) && !Visitor.enabled) SetView(1);
            if (Input.GetKeyDown(KeyCode.L)) SetView(2);
            // P toggles the 5000-point preview. F11 switches between windowed and
            // fullscreen-window modes.
            if (Input.GetKeyDown(KeyCode.P)) ToggleScale(); if (Input.GetKeyDown(KeyCode.F11)) Screen.fullScreenMode = Screen.fullScreen ? FullScreenMode.Windowed : FullScreenMode.FullScreenWindow;
            HandlePointer();
            if (view < 2)
            {
                if (Input.GetKeyDown(KeyCode.LeftArrow)) SelectCreator((selected + 47) % 48);
                if (Input.GetKeyDown(KeyCode.RightArrow)) SelectCreator((selected + 1) % 48);
                // Exponential easing that does not depend on frame rate. At 60 fps, each frame
                // covers 1 - e^(-5/60) ≈ 8% of the remaining angle.
                globe.localRotation = Quaternion.Slerp(globe.localRotation, globeTarget, 1 - Mathf.Exp(-Time.deltaTime * 5));
                // Each visible card is turned so its +Z points away from the camera, leaving the
                // portrait side facing the viewer.
                foreach (Transform card in authorCards) if (card.gameObject.activeSelf) card.rotation = Quaternion.LookRotation(card.position - cameraView.transform.position);
                PositionCamera();
            }
            else { Visitor.InputBlocked = labMode != 1 || cellDirectory.activeSelf || NativeNavigation.Busy || NativeAccount.Open; for (int i = 0; i < robotRigs.Count; i++) UpdateRobot(i, sceneElapsed); }
        }
        /// <summary>
        /// Releases the runtime-created materials and the preview mesh, which are not destroyed
        /// together with the scene objects.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Material material in materials) if (material) Destroy(material);
            if (scaleMesh) Destroy(scaleMesh);
        }
    }
}
