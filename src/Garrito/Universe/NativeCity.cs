/*
 * Builds and runs a walkable city scene. Start is a coroutine that sets up rendering, the ground,
 * the region, the visitor, the camera, the districts from the catalog, the UI, the avatar and the
 * transport helpers in a fixed order. Only after all of that does it set Ready and unblock input.
 * Each catalog place becomes a district that Visit loads on demand before moving the visitor to
 * that place's entry point. Update handles the menu hotkeys and rebuilds the visitor's input block
 * every frame from the state of each panel and vehicle. The overview camera is wired in through
 * callbacks that supply the city bounds, decide when it may open, and load and frame every
 * district once it opens.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Unity.Collections;

namespace Garrito.Universe
{
    /// <summary>
    /// Город Нова: все места собраны в одной сцене, по которой посетитель гуляет пешком,
    /// а зоны подгружаются по мере надобности.
    /// </summary>
    public sealed class NativeCity : MonoBehaviour
    {
        /// <summary>
        /// Read in Start before BuildUI, because BuildPlaces sizes and fills the menu from
        /// catalog.city.
        /// </summary>
        private NativeCatalog catalog;
        /// <summary>
        /// One district per catalog place, in catalog order. The district objects are created at
        /// the scene root, not under the city, so code that walks the city's children does not
        /// reach them.
        /// </summary>
        private readonly List<NativeDistrict> districts = new List<NativeDistrict>();
        /// <summary>
        /// Runtime copies of the PilotSurface material. They are owned here and destroyed in
        /// OnDestroy.
        /// </summary>
        private Material ground, road, stone;
        /// <summary>
        /// The object that shows and hides the places menu. It stays null until BuildPlaces runs,
        /// and Update does nothing before then.
        /// </summary>
        private GameObject menu;
        private Text status;
        /// <summary>
        /// True while Visit is loading a district. It blocks a second Visit, the overview, and
        /// visitor input through Update.
        /// </summary>
        private bool travelling;
        public VisitorMotor Visitor { get; private set; }
        public NativeHall Hall { get; set; }
        public NativeCityCommerce Commerce { get; private set; }
        // Загружена ли сейчас зона с этим id.
        public bool IsDistrictLoaded(string id) { return districts.Exists(v => v.Place.id == id && v.Instance); }
        public NativeCityCrowd Crowd { get; private set; }
        public NativeCityMusic Music { get; private set; }
        public NativeCityActivities Activities { get; private set; }
        public NativeOverviewCamera Overview { get; private set; }
        public NativeCityRegion Region { get; private set; }
        public NativeCityBus Bus { get; private set; }
        public NativeCitySpaceport Spaceport { get; private set; }
        // Закрывает меню мест.
        public void ClosePlaces() { if (menu) menu.SetActive(false); }
        /// <summary>
        /// False when the overview component has not been created yet, which happens late in Start.
        /// </summary>
        public bool OverviewActive { get { return Overview && Overview.Active; } }
        public NativeCatalog Catalog { get { return catalog; } }
        public bool MenuOpen { get { return menu && menu.activeSelf; } }
        public NativeVenue GetVenue(string id)
        {
            var zone = districts.Find(v => v.Place.id == id);
            // Returns null both for an id with no district and for a district whose instance is
            // not loaded.
            return zone && zone.Instance ? zone.Instance.GetComponent<NativeVenue>() : null;
        }
        /// <summary>
        /// Used for every scene change out of the city. When a warp transit is active, the call
        /// returns and nothing happens. Otherwise it cancels the spaceport and bus, closes the
        /// overview, stands the visitor up from the hall and ends any ride, so no mode is left half
        /// active when the new scene loads.
        /// </summary>
        private void LeaveCity(string scene)
        {
            if (Spaceport && Spaceport.WarpTransit && Spaceport.WarpTransit.Active) return;
            if (Spaceport) Spaceport.Cancel();
            if (Bus) Bus.CancelForNavigation();
            if (Overview) Overview.Exit();
            if (Hall) Hall.Stand();
            if (Activities && Activities.Riding) Activities.RestoreVisitor();
            NativeNavigation.Go(scene);
        }

        /// <summary>
        /// Set only at the end of Start. If the avatar fails to load it stays false, and Update
        /// then keeps visitor input blocked.
        /// </summary>
        public bool Ready { get; private set; }
        /// <summary>
        /// True only when the real foundation asset was found and instantiated, not when the
        /// fallback floor was used.
        /// </summary>
        public bool FoundationReady { get; private set; }
        public int LoadedDistricts
        {
            // Counts districts whose Instance is alive. Used for the status line and as the gate
            // in OverviewBounds.
            get { int count = 0; foreach (var d in districts) if (d.Instance) count++; return count; }
        }

        private IEnumerator Start()
        {
            // Unity ignores targetFrameRate while vSync is on, so vSyncCount is cleared two lines
            // below.
            Application.targetFrameRate = NativeDevice.Mobile ? 30 : 60;
            Input.simulateMouseWithTouches = false;
            QualitySettings.vSyncCount = 0;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogDensity = 0.00019f;
            // The camera clears to this same colour further down, so distant geometry fades into
            // the background without a seam.
            RenderSettings.fogColor = new Color(0.6f, 0.74f, 0.78f);
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color(0.6f, 0.7f, 0.79f);
            RenderSettings.ambientEquatorColor = new Color(0.46f, 0.5f, 0.5f);
            RenderSettings.ambientGroundColor = new Color(0.28f, 0.3f, 0.28f);
            var sun = new GameObject("Coastal sun").AddComponent<Light>();
            sun.type = LightType.Directional; sun.intensity = 1.4f; sun.color = new Color(1f, 0.91f, 0.78f);
            sun.shadows = LightShadows.Soft; sun.transform.rotation = Quaternion.Euler(42f, -35f, 0f);
            var material = Resources.Load<Material>("PilotSurface");
            // Each surface is a separate copy, so changing its colour or texture does not alter
            // the shared resource. The ground texture tiles 70 times across the floor.
            ground = new Material(material) { color = new Color(.66f,.64f,.58f) };
            ground.mainTexture = Resources.Load<Texture2D>("Textures/stone-color");
            ground.mainTextureScale = new Vector2(70f,70f);
            road = new Material(material) { color = new Color(.17f,.21f,.23f) };
            stone = new Material(material) { color = new Color(.62f,.73f,.73f) };
            ground.EnableKeyword("_NORMALMAP");
            ground.SetTexture("_BumpMap", Resources.Load<Texture2D>("Textures/stone-normal"));
            ground.SetFloat("_BumpScale", 0.55f);
            // White keeps the asphalt texture from being tinted by the earlier dark colour. The
            // 3×65 tiling stretches it along the length of the road.
            road.color = Color.white;
            road.mainTexture = Resources.Load<Texture2D>("Textures/asphalt-color");
            road.mainTextureScale = new Vector2(3f,65f);
            road.EnableKeyword("_NORMALMAP");
            road.SetTexture("_BumpMap", Resources.Load<Texture2D>("Textures/asphalt-normal"));
            road.SetFloat("_BumpScale", 0.5f);
            var foundation = Resources.LoadAsync<GameObject>("Native/city-foundation");
            // Yields until the async load finishes. asset is null when the resource does not
            // exist.
            yield return foundation;
            if (foundation.asset)
            {
                Instantiate((GameObject)foundation.asset, transform, false);
                FoundationReady = true;
            }
            else
            {
                // Запасная площадь нужна только в инструментах, но не должна заменять настоящий город молча.
                Box("Fallback city floor", new Vector3(0f,-.23f,42f), new Vector3(220f,.5f,244f), ground);
                Debug.LogError("GARRITO_CITY_FOUNDATION_MISSING");
            }
            // Основание под Nova Hall ставится всегда.
            Box("Nova Hall permanent foundation", new Vector3(-105f,-.37f,-16.5f), new Vector3(106f,.6f,89f), ground);
            // The region is loaded and awaited before the visitor exists, so the ground it adds is
            // in place before the character is dropped onto it.
            Region = new GameObject("Nova coastal region").AddComponent<NativeCityRegion>();
            Region.transform.SetParent(transform, false);
            yield return Region.Load();
            Visitor = new GameObject("City visitor").AddComponent<VisitorMotor>();
            var body = Visitor.GetComponent<CharacterController>();
            // A 1.8 unit tall capsule whose centre sits at half height, so its base rests at the
            // object's origin. A minMoveDistance of 0 makes even very small moves register.
            body.height = 1.8f; body.center = Vector3.up * .9f; body.radius = .30f; body.stepOffset = .30f;
            body.minMoveDistance = 0f;
            // Стартовая точка на площади.
            Visitor.SpawnPoint = new Vector3(0f, .3f, 27f);
            Visitor.SpawnYaw = 180f;
            // Pushes pending transform changes to physics before ResetVisitor places the
            // character, so colliders created this frame are already known. Input stays blocked
            // until Ready.
            Physics.SyncTransforms();
            Visitor.ResetVisitor(); Visitor.InputBlocked = true;
            var cameraObject = new GameObject("City camera");
            var camera = cameraObject.AddComponent<Camera>();
            cameraObject.tag = "MainCamera";
            camera.fieldOfView = 62; camera.nearClipPlane = .08f; camera.farClipPlane = 14000f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = RenderSettings.fogColor;
            cameraObject.AddComponent<AudioListener>();
            Visitor.View = camera;
            // Guided walk stays off for the visitor in the city.
            Visitor.AllowGuidedWalk = false;
            cameraObject.AddComponent<NativeCoastalLighting>();
            catalog = NativeCatalog.Read();
            foreach (var place in catalog.city)
            {
                // The districts only receive their place and the visitor's transform here. Nothing
                // is loaded at this point.
                var zone = new GameObject(place.id).AddComponent<NativeDistrict>();
                zone.Place = place; zone.Visitor = Visitor.transform;
                districts.Add(zone);
            }
            BuildUI();
            Music = gameObject.AddComponent<NativeCityMusic>();
            Music.City = this;
            Activities = gameObject.AddComponent<NativeCityActivities>();
            Activities.City = this;
            var avatar = Resources.LoadAsync<GameObject>("World/mark");
            yield return avatar;
            // Loading stops here with an error shown. Ready stays false, so the city remains
            // non-interactive.
            if (!avatar.asset) { status.text = "Не удалось загрузить героя"; yield break; }
            yield return NativeAvatar.Load(Visitor);
            Crowd = gameObject.AddComponent<NativeCityCrowd>();
            Crowd.City = this;
            Commerce = gameObject.AddComponent<NativeCityCommerce>();
            Commerce.City = this;
            Spaceport = new GameObject("Nova Meridian Spaceport").AddComponent<NativeCitySpaceport>();
            Spaceport.transform.SetParent(transform, false);
            Spaceport.City = this;
            // The spaceport and then the bus are each awaited in turn, so Ready is set only after
            // both have finished loading.
            yield return Spaceport.Load();
            Bus = new GameObject("Bus 01 line").AddComponent<NativeCityBus>(); Bus.transform.SetParent(transform, false);
            Bus.City = this;
            yield return Bus.Load();
            Ready = true;
            // Update recomputes this every frame anyway. This line simply releases the block from
            // Start once loading is complete.
            Visitor.InputBlocked = false;
            Overview = gameObject.AddComponent<NativeOverviewCamera>();
            Overview.FramePitch = 34f;
            Overview.FrameYaw = 25f;
            // The callbacks are: bounds to frame; whether the overview may open (ready, not
            // travelling, not blocked, not seated in the hall, not riding); whether it is blocked;
            // and the handler for entering and leaving the overview.
            Overview.Build(Visitor.View,
                () => OverviewBounds(),
                () => Ready && !travelling && !OverviewBlocked() &&
                      (!Hall || !Hall.Seated) && (!Activities || !Activities.Riding),
                OverviewBlocked, SetOverview, "Весь город");
            // A warp arrival takes priority. Otherwise a requested entry other than "square" is
            // looked up by id and visited. An id not found in the catalog leaves the visitor at
            // the square spawn point.
            if (!NativeCityWarpArrival.TryArrive(this) && NativeNavigation.CityEntry != "square")
                foreach (var p in catalog.city) if (p.id == NativeNavigation.CityEntry) { StartCoroutine(Visit(p)); break; }
        }

        /// <summary>
        /// Both layouts assign status and create the places menu, and Update depends on both of
        /// those.
        /// </summary>
        private void BuildUI()
        {
            if (NativeDevice.Mobile) { BuildMobileUI(); return; }
            var canvas = NativeUI.Canvas(transform);
            var header = NativeUI.Panel(canvas.transform, new Vector2(24f,-24f), new Vector2(460f,80f), new Vector2(0f,1f));
            NativeUI.Text(header, "НОВА СИТИ · UNITY", new Vector2(18,-10), new Vector2(425,30), 24);
            status = NativeUI.Text(header, "Загружаем город…", new Vector2(18,-47), new Vector2(425,24), 15);
            var controls = NativeUI.Panel(canvas.transform, new Vector2(-24f,-24f), new Vector2(390f,58f), new Vector2(1f,1f));
            NativeUI.Button(controls, "Места · Esc", new Vector2(7,-7), new Vector2(181,44), ToggleMenu);
            NativeUI.Button(controls, "Во вселенную", new Vector2(195,-7), new Vector2(187,44), () => LeaveCity("Universe"));
            var hint = NativeUI.Panel(canvas.transform, new Vector2(24f,24f), new Vector2(1080f,44f), new Vector2(0f,0f));
            NativeUI.Text(hint, "↑/↓ — идти · ←/→ — поворот с камерой · Shift — бег · C — камера · V — глаз бога · Esc — места · F11 — экран", new Vector2(14,-9), new Vector2(1050,26), 15);
            BuildPlaces(canvas.transform, false);
        }

        private void BuildMobileUI()
        {
            var root = NativeUI.Content(NativeUI.Canvas(transform));
            var header = NativeUI.Panel(root, new Vector2(14f,-12f), new Vector2(350f,70f), new Vector2(0f,1f));
            NativeUI.Text(header, "НОВА СИТИ", new Vector2(14,-8), new Vector2(325,30), 23);
            status = NativeUI.Text(header, "Загружаем город…", new Vector2(14,-43), new Vector2(325,23), 15);
            var controls = NativeUI.Panel(root, new Vector2(-14f,-12f), new Vector2(320f,60f), new Vector2(1f,1f));
            NativeUI.Button(controls, "Места", new Vector2(6,-6), new Vector2(150,48), ToggleMenu);
            NativeUI.Button(controls, "В космос", new Vector2(162,-6), new Vector2(152,48), () => LeaveCity("Universe"));
            var view = NativeUI.Panel(root, new Vector2(-14f,16f), new Vector2(212f,60f), new Vector2(1f,0f));
            NativeUI.Button(view, "Сменить камеру", new Vector2(6,-6), new Vector2(200,48), () => Visitor.FirstPerson = !Visitor.FirstPerson);
            // On mobile the hint is placed at a fixed offset inside the content root, instead of
            // in its own panel as on desktop.
            NativeUI.Text(root, "Слева — идти · Тяни дальше — бег · Справа — обзор", new Vector2(24,-661), new Vector2(650,32), 16);
            BuildPlaces(root, true);
        }

        private void BuildPlaces(Transform root, bool mobile)
        {
            float width = mobile ? 320 : 390;
            // Each row is 54 units tall. The 4 extra rows make room for the buttons that are not
            // one per place: spaceport, bus, summit and hotel. For example, 10 places give
            // (10+4)*54+24 = 780.
            var panel = NativeUI.ScrollPanel(root, new Vector2(-14f,mobile ? -84 : -104), new Vector2(width,mobile ? 536 : 610), (catalog.city.Length + 4) * 54 + 24, new Vector2(1f,1f));
            // The parent of the returned panel is what gets toggled, so the whole scroll view
            // shows and hides as one piece.
            menu = panel.parent.gameObject;
            var summit = Array.Find(catalog.city, p => p.id == "garrito-summit");
            int n = 0;
            // The menu can be opened before loading finishes, so the spaceport and bus buttons
            // only act once Ready is set.
            NativeUI.Button(panel, "F5 · Космопорт Nova · терминалы", new Vector2(8,-10 - n++ * 54), new Vector2(width-16,48), () => { if (Ready) Spaceport.Go("A"); });
            NativeUI.Button(panel, "Автобус 01 · кольцевой", new Vector2(8,-10 - n++ * 54), new Vector2(width-16,48), () => { if (Ready) StartCoroutine(Bus.GoToStop(-1)); });
            // The summit is not visited in place. It leaves for its own scene, and its button
            // appears only when the catalog contains it.
            if (summit != null) { NativeUI.Button(panel, (mobile ? "" : "Y · ") + "GARRITO SUMMIT · войти внутрь", new Vector2(8,-10 - n * 54), new Vector2(width - 16,48), () => LeaveCity("NativeSummit")); n++; }
            var regionIds = new[] { "coast-villas", "coast-artdeco", "coast-skyline" };
            for (int ri = 0; ri < regionIds.Length; ri++)
            {
                var place = Array.Find(catalog.city, p => p.id == regionIds[ri]);
                // Each coastal region in the catalog gets an F2 to F4 label based on its position
                // in this list. A missing region is skipped without a button, but the rows after
                // it still pack tightly because n only grows when a button is added.
                if (place != null) NativeUI.Button(panel, (mobile ? "" : "F" + (ri + 2).ToString() + " · ") + place.title, new Vector2(8,-10 - n++ * 54), new Vector2(width - 16,48), () => StartCoroutine(Visit(place)));
            }
            for (int i = 0; i < catalog.city.Length; i++)
            {
                // These places already have their own buttons above. They are skipped here, but
                // they still take up an index, so they still affect the keys of later places.
                var place = catalog.city[i]; if (place.id == "garrito-summit" || place.id.StartsWith("coast-")) continue;
                int key = PlaceKey(i);
                // Key 6 is never assigned to a place, because PlaceKey jumps from 5 to 7. The
                // hotel button takes that slot and is placed just before the place that gets key
                // 7.
                if (key == 7) NativeUI.Button(panel, (mobile ? "" : "6 · ") + "Отель Aurelia", new Vector2(8,-10 - n++ * 54), new Vector2(width - 16,48), () => LeaveCity("Waterfront"));
                // Keys 10 to 13 are shown as 0, F, T and H, and the rest as their number. For
                // example, index 8 gives key 10, shown as "0 · title".
                NativeUI.Button(panel, (mobile ? "" : (key == 10 ? "0" : key == 11 ? "F" : key == 12 ? "T" : key == 13 ? "H" : key.ToString()) + " · ") + place.title, new Vector2(8,-10 - n++ * 54), new Vector2(width - 16,48), () => StartCoroutine(Visit(place)));
            }
            menu.SetActive(false);
        }

        /// <summary>
        /// Any active overview is exited first, even when the visit is then refused. Array.Find
        /// passes null for an id that is not in the catalog, and the null check ends the coroutine.
        /// </summary>
        public IEnumerator Visit(NativePlace place)
        {
            if (Overview) Overview.Exit();
            if (place == null || travelling || !Ready) yield break;
            if (Bus && Bus.Onboard) yield break;
            if (Hall) { Hall.Stand(); Hall.Hide(); }
            if (Activities && Activities.Riding) Activities.RestoreVisitor();
            // The travelling flag stops re-entry while the district loads. Update rebuilds
            // InputBlocked from travelling every frame, so the block ends on the frame after
            // travelling is cleared.
            travelling = true; Visitor.InputBlocked = true;
            var zone = districts.Find(z => z.Place.id == place.id);
            yield return zone.EnsureLoaded();
            if (zone.Instance)
            {
                Visitor.SpawnPoint = place.entry;
                // Facing on arrival depends on the place id: nova-hall, nova-tv and bank face 270,
                // vip faces 0, quarter, marina, pub and wheel face 180, and every other place
                // faces 90.
                Visitor.SpawnYaw = place.id == "nova-hall" ? 270 : place.id == "nova-tv" ? 270 : place.id == "bank" ? 270 : place.id == "vip" ? 0 : (place.id == "quarter" || place.id == "marina" || place.id == "pub" || place.id == "wheel") ? 180 : 90;
                Visitor.ResetVisitor(); Physics.SyncTransforms();
                menu.SetActive(false);
            }
            else status.text = "Не удалось загрузить зону. Попробуй ещё раз.";
            travelling = false;
        }

        /// <summary>
        /// Maps a catalog index to its digit key: indexes 0 to 4 give keys 1 to 5, and later
        /// indexes skip 6. For example, index 5 gives 7 and index 7 gives 9.
        /// </summary>
        private static int PlaceKey(int index) { return index < 5 ? index + 1 : index + 2; }
        /// <summary>
        /// True while a vehicle, the account screen, navigation or any city panel holds the screen.
        /// </summary>
        private bool OverviewBlocked()
        {
            return (Spaceport && Spaceport.Onboard) || (Bus && Bus.Onboard) || NativeAccount.Open || NativeNavigation.Busy ||
                   (Commerce && Commerce.PanelOpen) || (Music && Music.PanelOpen) ||
                   (Crowd && (Crowd.PanelOpen || Crowd.Benchmarking)) || (Hall && Hall.PanelOpen);
        }

        /// <summary>
        /// Precise bounds are computed only when every district is loaded. Otherwise the estimate
        /// below is used.
        /// </summary>
        public Bounds OverviewBounds()
        {
            // Обзор охватывает каждый загруженный пакет по фактическим границам мешей,
            // так что большой Nova Hall и окраины не выпадают из фокуса.
            if (LoadedDistricts == districts.Count)
            {
                bool found = false; Bounds bounds = default(Bounds);
                foreach (var r in GetComponentsInChildren<Renderer>())
                {
                    // The bus, the water plane and the region are left out of the renderer scan.
                    // The spaceport and region are added afterwards through their own CityBounds.
                    if (Bus && r.transform.IsChildOf(Bus.transform)) continue;
                    if (r.name == "Coastal water") continue;
                    if (Region && r.transform.IsChildOf(Region.transform)) continue;
                    if (!found) { bounds = r.bounds; found = true; } else bounds.Encapsulate(r.bounds);
                }
                // District instances are not under the city's transform, so their renderers are
                // collected separately. Every Instance is alive here because of the loaded count
                // check above.
                foreach (var z in districts)
                    foreach (var r in z.Instance.GetComponentsInChildren<Renderer>())
                    {
                        if (!found) { bounds = r.bounds; found = true; } else bounds.Encapsulate(r.bounds);
                    }

                // Космопорт и прибрежный регион тоже входят в обзор города.
                if (Spaceport && Spaceport.Ready) bounds.Encapsulate(Spaceport.CityBounds);
                if (Region && Region.Ready) bounds.Encapsulate(Region.CityBounds);

                // When no renderer at all was found, the bounds built so far are discarded in
                // favour of the fallback.
                if (found) return bounds;
            }
            // Fallback bounds start from a fixed box around the square and take in one box per
            // place, 90 units tall and 2·radius wide, raised by 25. For example, a place at
            // (100,0,0) with radius 40 extends x from 60 to 140.
            Bounds fallback = new Bounds(new Vector3(0f, 30f, 30f), new Vector3(220, 80, 270));
            foreach (var p in catalog.city) fallback.Encapsulate(new Bounds(p.center + Vector3.up * 25, new Vector3(p.radius * 2f, 90f, p.radius * 2f)));
            if (Spaceport && Spaceport.Ready) fallback.Encapsulate(Spaceport.CityBounds);
            if (Region && Region.Ready) fallback.Encapsulate(Region.CityBounds);
            return fallback;
        }
        /// <summary>
        /// Passed to the overview as its enter and leave handler. While the overview is active,
        /// every district is marked KeepLoaded, and the walking camera and input are suspended.
        /// </summary>
        private void SetOverview(bool active)
        {
            Visitor.CameraOverride = active; Visitor.InputBlocked = active;
            foreach (var d in districts) d.KeepLoaded = active;
            if (active) { menu.SetActive(false); StartCoroutine(LoadOverview()); }
        }

        private IEnumerator LoadOverview()
        {
            // Ждём кадр, чтобы обзор выставил исходный вид, запоминаем его и догружаем все зоны.
            Vector3 focus = Overview.Focus; float yaw = Overview.Yaw, pitch = Overview.Pitch, distance = Overview.Distance;
            // Waits one frame so the overview can set its starting view, then records that view as
            // the reference point.
            yield return null;
            focus = Overview.Focus; yaw = Overview.Yaw; pitch = Overview.Pitch; distance = Overview.Distance;
            foreach (var zone in districts)
            {
                // Districts load one at a time. The loop stops as soon as the overview is closed
                // partway through.
                if (!OverviewActive) yield break;
                yield return zone.EnsureLoaded();
            }
            // Пользователь мог уже начать управлять камерой: её место нельзя переставлять задним числом.
            if (OverviewActive && Vector3.Distance(focus, Overview.Focus) < .01f &&
                Mathf.Abs(yaw - Overview.Yaw) < .01f && Mathf.Abs(pitch - Overview.Pitch) < .01f &&
                Mathf.Abs(distance - Overview.Distance) < .01f) Overview.FrameAll();
        }

        private void ToggleMenu()
        {
            // The menu cannot be toggled while the visitor is aboard the spaceport shuttle or the
            // bus.
            if (Spaceport && Spaceport.Onboard) return;
            if (Bus && Bus.Onboard) return;
            menu.SetActive(!menu.activeSelf);
        }

        private void Update()
        {
            // Returns until Start has created both the visitor and the menu.
            if (!Visitor || !menu) return;
            // Esc and M open the menu only when no panel, vehicle or overview is active, and only
            // when the overview did not already use Escape itself.
            if ((!Spaceport || !Spaceport.PanelOpen) && (!Bus || !Bus.Onboard) &&
                (!Commerce || !Commerce.PanelOpen) && !NativeAccount.Open && !OverviewActive &&
                (!Overview || !Overview.ConsumedEscape) && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.M))) ToggleMenu();
            if (Input.GetKeyDown(KeyCode.F11)) Screen.fullScreenMode = Screen.fullScreen ? FullScreenMode.Windowed : FullScreenMode.FullScreenWindow;
            if (menu.activeSelf && Ready)
            {
                if (Input.GetKeyDown(KeyCode.F5)) Spaceport.Go("A");
                // F2–F4 ведут к прибрежным районам.
                var regionIds = new[] { "coast-villas", "coast-artdeco", "coast-skyline" };
                for (int ri = 0; ri < regionIds.Length; ri++)
                    if (Input.GetKeyDown(KeyCode.F2 + ri))
                        StartCoroutine(Visit(Array.Find(catalog.city, p => p.id == regionIds[ri])));
            }
            if (menu.activeSelf && Ready && Input.GetKeyDown(KeyCode.Y)) LeaveCity("NativeSummit");
            if (menu.activeSelf && Ready)
            {
                // H ведёт в Nova Hall, T — на Nova TV, F — на вечеринку.
                if (Input.GetKeyDown(KeyCode.H)) StartCoroutine(Visit(Array.Find(catalog.city, p => p.id == "nova-hall")));
                for (int i = 0; i < catalog.city.Length; i++)
                    if (PlaceKey(i) <= 9 && Input.GetKeyDown(KeyCode.Alpha0 + PlaceKey(i))) StartCoroutine(Visit(catalog.city[i]));
                if (Input.GetKeyDown(KeyCode.Alpha6)) LeaveCity("Waterfront");
                if (Input.GetKeyDown(KeyCode.Alpha0)) StartCoroutine(Visit(Array.Find(catalog.city, p => p.id == "wheel")));
                if (Input.GetKeyDown(KeyCode.T)) StartCoroutine(Visit(Array.Find(catalog.city, p => p.id == "nova-tv")));
                if (Input.GetKeyDown(KeyCode.F)) StartCoroutine(Visit(Array.Find(catalog.city, p => p.id == "party")));
            }
            // Rebuilt every frame from all blocking states, so it overrides whatever Start, Visit
            // or SetOverview last assigned.
            Visitor.InputBlocked = (Spaceport && Spaceport.Onboard) || (Bus && Bus.Onboard) || OverviewActive || !Ready || travelling || menu.activeSelf || (Music && Music.PanelOpen) || (Crowd && (Crowd.PanelOpen || Crowd.Benchmarking)) || (Commerce && Commerce.PanelOpen) || (Hall && (Hall.PanelOpen || Hall.Seated)) || NativeAccount.Open || NativeNavigation.Busy;
            // Not updated during a visit, so a load error message written there stays visible
            // until the visit ends.
            if (Ready && !travelling) status.text = string.Format("Зоны в памяти: {0} / {1} · прогулка · v{2}", LoadedDistricts, districts.Count, Application.version);
        }

        /// <summary>
        /// Materials created with new Material are not freed along with the scene object, so they
        /// are destroyed explicitly here.
        /// </summary>
        private void OnDestroy()
        {
            if (ground) Destroy(ground);
            if (road) Destroy(road);
            if (stone) Destroy(stone);
        }

        /// <summary>
        /// Builds a cube from a world-space position and a scale. Boxes keep their collider unless
        /// solid is false, and both floors in Start keep theirs so the visitor can stand on them.
        /// </summary>
        private GameObject Box(string name,Vector3 p,Vector3 size,Material m,bool solid=true)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube); g.name=name; g.transform.SetParent(transform);
            g.transform.position=p; g.transform.localScale=size; g.GetComponent<Renderer>().sharedMaterial=m;
            if(!solid)Destroy(g.GetComponent<Collider>());
            return g;
        }
    }
}
