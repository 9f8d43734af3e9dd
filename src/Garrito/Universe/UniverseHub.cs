/*
 * Builds and runs an orbital hub scene. Start sets up lighting and a camera, reads the planet
 * catalog and builds the UI, then creates one model per planet across several frames (an authored
 * prefab or a primitive fallback), adds transit routes and floating names, and only after that
 * sets ready and enables the directory rows. Each frame, Update turns keyboard, mouse or touch
 * input into target camera values (focus, yaw, pitch, distance) and eases the real camera toward
 * them, and LateUpdate places planet labels that do not overlap. Selecting a planet, by click,
 * tap, arrow key, directory row or route row, fills the card and the route list and retargets the
 * camera, while Overview resets it. models, directoryRows, rowEffects and orbitNames are all
 * filled in catalog.planets order, so index i in each of them refers to the same planet.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Garrito.Universe {
public sealed class UniverseHub : MonoBehaviour {
    NativeCatalog catalog;
    Camera cameraView;
    Transform worlds;
    GameObject routesView;
    NativeTransitNetwork transit;
    Text title, detail, progress, entryText, novaAnswer;
    InputField novaQuestion;
    GameObject directory, planetCard, connectionPanel;
    RectTransform connectionContent;
    /// <summary>
    /// One root transform per catalog planet, stored at the same index as catalog.planets.
    /// PlanetTarget.Index on each root holds that index, so a raycast hit can be turned back into a
    /// selection.
    /// </summary>
    readonly List<Transform> models = new();
    /// <summary>
    /// Materials of emerging fallback planets. Update rewrites their emission every frame to make
    /// them pulse.
    /// </summary>
    readonly List<Material> pulses = new();
    /// <summary>
    /// Shared by Overview, which returns here, and by FocusSelected, which measures a planet's
    /// offset from this point to pick yaw and pitch.
    /// </summary>
    static readonly Vector3 OverviewFocus = new Vector3(-1f, 3f, -4f);
    /// <summary>
    /// Input code writes only the target* values. Update eases the current values toward them each
    /// frame, so every camera move comes out smooth.
    /// </summary>
    Vector3 focus = OverviewFocus, targetFocus = OverviewFocus;
    float yaw = -32f, pitch = 25f, distance = OverviewDistance;
    float targetYaw = -32f, targetPitch = 25f, targetDistance = OverviewDistance;
    /// <summary>
    /// A const can be used in the field initializers above even though it is declared after them.
    /// </summary>
    const float OverviewDistance = 112f;
    /// <summary>
    /// Finger IDs whose touch began over UI. They are ignored for world control until they end or
    /// are cancelled, even after they slide off the UI.
    /// </summary>
    readonly HashSet<int> uiTouches = new();
    /// <summary>
    /// The finger that owns one-finger orbiting, or -1 when no finger does.
    /// </summary>
    int worldFinger = -1;
    readonly List<GameObject> directoryRows = new();
    readonly List<NativeHubButton> rowEffects = new();
    readonly List<Text> orbitNames = new();
    /// <summary>
    /// Scratch list rebuilt every LateUpdate with the label rectangles already placed this frame.
    /// </summary>
    readonly List<Rect> nameRects = new();
    Vector2 press, lastMouse, touchStart;
    /// <summary>
    /// pressed: the left mouse button went down over the world. ready: every planet has loaded.
    /// pinched: a two-finger gesture happened since the last one-finger Began, which blocks tap
    /// selection. panning: a pan drag is in progress.
    /// </summary>
    bool pressed, ready, pinched, panning;
    Material baseMaterial;
    Canvas hubCanvas;
    Transform hubRoot;
    RectTransform hubHeader, hubFooter, listContent, listViewport, cardRect, connectionsRect;
    NativeHubPanel directoryMotion, cardMotion, connectionsMotion;
    InputField planetSearch;
    Text directoryCount, planetKind, routeCount, motionText;
    Image planetAccent;
    RectTransform orbitNameRoot;
    /// <summary>
    /// Hub root size used in the last layout pass. ApplyHubLayout skips work unless the size moved
    /// by at least one unit.
    /// </summary>
    Vector2 layoutSize;
    /// <summary>
    /// True when the selected planet has at least one route row. SetDirectory checks it when
    /// deciding whether to bring the connection panel back.
    /// </summary>
    bool connectionsAvailable;
    public int LoadedPlanets { get; private set; }
    /// <summary>
    /// Index into catalog.planets. Start sets it to the "city" entry once loading ends, without
    /// opening the card.
    /// </summary>
    public int Selected { get; private set; }
    /// <summary>
    /// Unity runs an IEnumerator Start as a coroutine. Each yield on a ResourceRequest pauses until
    /// that asset finishes loading, so planets appear one by one and the progress label updates
    /// between them. Update already runs during this time, but Select and OpenSelected do nothing
    /// until ready is set.
    /// </summary>
    IEnumerator Start() {
        Application.targetFrameRate = NativeDevice.Mobile ? 30 : 60;
        // Stops touches from also raising mouse events. Without this, mobile input would be
        // handled twice, once by TouchInput and once by the mouse path.
        Input.simulateMouseWithTouches = false;
        // Unity ignores targetFrameRate while vSync is on, so vSync is switched off to let the 30
        // or 60 cap take effect.
        QualitySettings.vSyncCount = 0;
        RenderSettings.fog = false;
        RenderSettings.ambientLight = new Color(0.38f, 0.4f, 0.55f);
        RenderSettings.ambientMode = AmbientMode.Flat;
        var sun = new GameObject("Warm starlight").AddComponent<Light>();
        sun.type = LightType.Directional; sun.intensity = 2.5f; sun.color = new Color(1f, .91f, .8f);
        sun.transform.rotation = Quaternion.Euler(32f,-40f,0f);
        cameraView = new GameObject("Universe camera").AddComponent<Camera>();
        cameraView.tag = "MainCamera";
        cameraView.fieldOfView = NativeDevice.Mobile ? 64 : 43; cameraView.farClipPlane = 600;
        cameraView.backgroundColor = new Color(.014f,.02f,.045f);
        cameraView.clearFlags = CameraClearFlags.SolidColor;
        cameraView.gameObject.AddComponent<AudioListener>();
        // Must load before the planet loop, because Glow copies this material for every fallback
        // and the transit network is built from it.
        baseMaterial = Resources.Load<Material>("PilotSurface");
        catalog = NativeCatalog.Read();
        worlds = new GameObject("Planets").transform;
        // Has to come before the loop: the loop writes progress.text, and BuildUI creates that
        // label, the directory rows and the card.
        BuildUI();
        gameObject.AddComponent<UniverseAtmosphere>();
        UniverseAtmosphere.Grade(cameraView, true);
        // Counts every planet except "braleno", so the progress counter only covers the other
        // planets. For example, 14 planets including braleno gives a total of 13.
        int meridianTotal = Array.FindAll(catalog.planets, p=>p.id!="braleno").Length, meridianLoaded = 0;
        foreach (NativePlanet planet in catalog.planets) {
            var root = new GameObject(planet.id).transform;
            root.SetParent(worlds);
            root.position = planet.position;
            // A displayScale of zero or below falls back to a scale of 1.
            root.localScale = Vector3.one * (planet.displayScale > 0f ? planet.displayScale : 1f);
            // LoadedPlanets starts at 0 and goes up once per iteration, so Index equals this
            // planet's position in catalog.planets and in models.
            root.gameObject.AddComponent<PlanetTarget>().Index = LoadedPlanets;
            var collider = root.gameObject.AddComponent<SphereCollider>();
            // The collider is padded 1.1 units past the planet radius, so clicks just beside the
            // surface still hit. It sits on the scaled root, so displayScale enlarges it as well.
            collider.radius = planet.radius + 1.1f;
            // The collider is raised 0.8 units whenever resource is anything other than an empty
            // string.
            collider.center = new Vector3(0, planet.resource == "" ? 0 : .8f, 0);
            bool hasAuthoredModel = false;
            if(!string.IsNullOrEmpty(planet.resource)) {
                var load = Resources.LoadAsync<GameObject>(planet.resource);
                yield return load;
                // If the resource is missing, load.asset is null and the primitive fallback is
                // built instead. Passing false to Instantiate places the prefab at the root's
                // local origin and lets it inherit the root's scale.
                if(load.asset) { Instantiate((GameObject)load.asset, root, false); hasAuthoredModel=true; }
                else Fallback(root, planet);
            } else Fallback(root, planet);
            var fx=root.gameObject.AddComponent<NativePlanetEffects>(); fx.PlanetId=planet.id; fx.Emerging=planet.emerging; fx.HasAuthoredModel=hasAuthoredModel; fx.Radius=planet.radius;
            // Only the planets with these two ids get the extra animation components.
            if(planet.id=="music") root.gameObject.AddComponent<NativeBarryOrbit>();
            if (planet.id=="cinema") root.gameObject.AddComponent<NativeCinemaLoop>();
            models.Add(root); LoadedPlanets++;
            if(planet.id!="braleno") meridianLoaded++;
            // Formats both counts with two digits, for example "03 / 13".
            progress.text = string.Format("{0:00} / {1:00} планет Меридиана",meridianLoaded,meridianTotal);
        }
        // The routes are parented under the planet container, next to the planet roots.
        routesView = new GameObject("Transit routes"); routesView.transform.SetParent(worlds,false);
        transit = NativeTransitNetwork.Build(routesView.transform, catalog, baseMaterial, NativeDevice.Mobile);
        // Once loading finishes, the counter is replaced by the total count.
        progress.text = string.Format("{0} планета · врата Эридана", meridianTotal);
        // Names are built only after every model exists, because LateUpdate reads models[i] at the
        // same index as orbitNames[i].
        BuildPlanetNames();
        ready = true;
        // BuildDirectory creates the rows non-interactable. They become usable only once every
        // planet and label they point at exists.
        foreach(GameObject row in directoryRows) row.GetComponent<Button>().interactable=true;
        // Sets the default index directly instead of calling Select, so the card stays closed
        // after loading.
        Selected = Array.FindIndex(catalog.planets,p=>p.id=="city");
    }

    /// <summary>
    /// Resets only the target values, and Update eases the camera back. Setting traveling to false
    /// makes a running TravelRoute loop exit on its next frame without selecting its destination.
    /// </summary>
    public void Overview() {
        targetFocus=OverviewFocus;
        targetDistance=OverviewDistance;
        targetYaw=-32;targetPitch=25;
        ShowCard(false);
        SetDirectory(false);
        if(routesView) routesView.SetActive(true);
        transit?.ShowAll();
        nova?.Stop();
        traveling=false;
    }

    NativeNovaClient nova;
    bool traveling;

    /// <summary>
    /// Only one trip can run at a time. A null route or a negative destination index is ignored.
    /// </summary>
    void TravelTo(NativeRoute route, int destination) {
        if(traveling || route==null || destination<0) return;
        StartCoroutine(TravelRoute(route,destination));
    }

    /// <summary>
    /// Over 1.8 seconds of unscaled time, moves targetFocus along the route curve at distance 28,
    /// and Update's easing follows behind. If something clears traveling partway (Overview or
    /// Select), the loop stops and the destination is not selected.
    /// </summary>
    IEnumerator TravelRoute(NativeRoute route, int destination) {
        traveling=true;
        ShowCard(false);
        SetDirectory(false);
        transit.ShowRoute(route.id);
        var from=Array.Find(catalog.planets,p=>p.id==route.from);
        var to=Array.Find(catalog.planets,p=>p.id==route.to);
        var curve=NativeTransitNetwork.RoutePath(route,from,to);
        // The curve runs from route.from to route.to. When the current planet is route.to, the
        // trip walks it backwards. For example, u = 0.25 samples the curve at 0.75.
        bool reverse=catalog.planets[Selected].id==route.to;
        float duration=1.8f,elapsed=0f;
        while(elapsed<duration&&traveling) {
            elapsed+=Time.unscaledDeltaTime;
            // The ratio is clamped so the last frame reaches exactly 1. SmoothStep makes the trip
            // start and end slowly.
            float u=Mathf.SmoothStep(0,1,Mathf.Clamp01(elapsed/duration));
            targetFocus=curve.Point(reverse?1f-u:u);
            targetDistance=28;
            yield return null;
        }
        // Select only happens if nothing cancelled the trip. traveling is cleared first so the
        // trip counts as finished.
        if(traveling){traveling=false;Select(destination);}
    }

    /// <summary>
    /// Turns a drag in screen pixels into world units at the target distance. The visible height
    /// there is 2·d·tan(fov/2); dividing by Screen.height gives units per pixel. For example, d =
    /// 112 and fov 43 give about 88.2 units, which is about 0.098 units per pixel on a
    /// 900-pixel-tall screen.
    /// </summary>
    void Pan(Vector2 pixels) {
        float height=2f*targetDistance*Mathf.Tan(cameraView.fieldOfView*.5f*Mathf.Deg2Rad)/Screen.height;
        // Subtracting moves the focus against the drag, so the scene appears to follow the
        // pointer.
        targetFocus-=cameraView.transform.right*pixels.x*height+cameraView.transform.up*pixels.y*height;
        // The focus is kept inside a box of ±95 on x and z and ±65 on y.
        targetFocus.x=Mathf.Clamp(targetFocus.x,-95,95);
        targetFocus.y=Mathf.Clamp(targetFocus.y,-65,65);
        targetFocus.z=Mathf.Clamp(targetFocus.z,-95,95);
    }

    void TouchInput() {
        // A finger that begins over UI is recorded here, so it can never rotate, pan or tap-select
        // the world.
        foreach(Touch t in Input.touches) if(t.phase==TouchPhase.Began && EventSystem.current && EventSystem.current.IsPointerOverGameObject(t.fingerId)) uiTouches.Add(t.fingerId);
        var world=new List<Touch>();
        // World touches leave out UI fingers and fingers that are lifting this frame.
        foreach(Touch t in Input.touches) if(!uiTouches.Contains(t.fingerId) && t.phase!=TouchPhase.Ended && t.phase!=TouchPhase.Canceled) world.Add(t);
        if(world.Count>=2) {
            Touch a=world[0],b=world[1];
            // The zoom ratio comes from the finger gap now and one frame earlier. For example, a
            // gap growing from 200 to 250 px turns a distance of 112 into 89.6.
            float now=Vector2.Distance(a.position,b.position),before=Vector2.Distance(a.position-a.deltaPosition,b.position-b.deltaPosition);
            // Gaps of 10 px or less are skipped, because nearly touching fingers would give
            // extreme ratios. The result is clamped to 13–145.
            if(now>10&&before>10) targetDistance=Mathf.Clamp(targetDistance*before/now,13,145);
            // Pans by the average movement of the two fingers.
            Pan((a.deltaPosition+b.deltaPosition)*.5f);
            // Marks the gesture as a pinch, which blocks tap selection when a finger lifts.
            // worldFinger is cleared so the finger left on screen does not orbit until it touches
            // down again.
            pinched=true;worldFinger=-1;
        } else foreach(Touch t in Input.touches) if(!uiTouches.Contains(t.fingerId)) {
            // A new Began takes ownership. If several begin in the same frame, the last one
            // processed wins.
            if(t.phase==TouchPhase.Began){worldFinger=t.fingerId;touchStart=t.position;pinched=false;}
            if(t.fingerId!=worldFinger)continue;
            if(t.phase==TouchPhase.Moved){
                // A drag across the full screen height turns the view by 120 degrees. Pitch is
                // clamped to 5–78.
                targetYaw += t.deltaPosition.x*120f/Screen.height; targetPitch = Mathf.Clamp(targetPitch - t.deltaPosition.y*120f/Screen.height,5,78);
            }
            if(t.phase==TouchPhase.Ended){
                // A tap counts only when no pinch happened and the finger moved less than 2.5% of
                // the screen height, which is 27 px on a 1080-pixel screen. The ray reaches 250
                // units and looks for PlanetTarget on the hit object or its parents.
                if(!pinched && Vector2.Distance(t.position,touchStart)<Screen.height*.025f && Physics.Raycast(cameraView.ScreenPointToRay(t.position),out var hitTouch,250)){PlanetTarget pl=hitTouch.collider.GetComponentInParent<PlanetTarget>();if(pl)Select(pl.Index);}
                worldFinger=-1;
            }
            if(t.phase==TouchPhase.Canceled)worldFinger=-1;
        }
        // Lifted UI fingers are removed last, so they were still excluded by the checks above.
        foreach(Touch ended in Input.touches) if(ended.phase==TouchPhase.Ended || ended.phase==TouchPhase.Canceled) uiTouches.Remove(ended.fingerId);
    }

    /// <summary>
    /// Ignored until loading finishes or when the index is out of range. Clears traveling so a
    /// running trip stops without re-selecting. It then fills the card, closes the directory,
    /// highlights the row, rebuilds the route list and retargets the camera.
    /// </summary>
    public void Select(int index) {
        if(!ready || index<0 || index>=catalog.planets.Length) return;
        traveling=false;
        Selected=index;
        var p=catalog.planets[index];
        title.text=p.title;
        detail.text=PlanetDescription(p);
        // Chooses the entry label by id; any id not listed gets the web label. This list must stay
        // in step with the branches in OpenSelected. Desktop adds an Enter hint.
        entryText.text=(p.id=="city"?"Войти в Нова Сити":p.id=="cinema"?"Войти в кинотеатр":p.id=="business"?"Войти в медиацентр":p.id=="family"?"Войти в демо-планету":p.id=="fame"?"Войти на Fame":p.id=="insecta"?"Войти в INSECTA":p.id=="thalassa"?"Погрузиться в Талассу":p.id=="braleno"?"Гиперлуп в Эридан":p.id=="arcade"?"Открыть остров игр":p.id=="challenge"?"Открыть челленджи":p.id=="elysium"?"Открыть Элизиум":"Открыть веб-версию ↗")+(NativeDevice.Mobile?"":" · Enter");
        // Stops any pending Nova request and resets the prompt, so an answer about the previous
        // planet is not kept.
        nova?.Stop();novaAnswer.text="Nova готова рассказать о «"+p.title+"». Нажми «Расскажи» или задай свой вопрос.";novaQuestion.text="";
        // The directory is closed before the card opens. UpdateConnections below decides again
        // whether the route panel shows.
        SetDirectory(false); ShowCard(true);
        UpdateSelectedLook(p);
        if(routesView) routesView.SetActive(true);
        transit?.ShowConnections(p.id);
        UpdateConnections(p);
        FocusSelected();
    }

    /// <summary>
    /// Known ids return fixed text. Any other id appends a sentence to the catalog description. The
    /// same text appears on the card and is also sent to Nova as context.
    /// </summary>
    static string PlanetDescription(NativePlanet p) {
        switch(p.id) {
            case "city": return "Нова Сити — прогулка по городским локациям: банк, торговый центр, салон, фудкорт, Palm Reserve и отель Aurelia. В Unity доступны отдельные входы и активности.";
            case "cinema": return "Орбитальный кинотеатр GARRITO: четыре истории, выбор фильма и просмотр в зале со звуком. Это действующая часть нативного прототипа.";
            case "business": return "Продюсерский медиацентр с павильоном Upgrade, утренним шоу, режиссёрской и эфирной. Сейчас здесь демонстрационная съёмка и NPC-сотрудники.";
            case "family": return "Семейная демо-планета: четыре прогулочные зоны и две мини-игры. Детских аккаунтов, чата и общего присутствия здесь пока нет.";
            case "fame": return "Fame — мир цифровых авторов: глобус 16 рынков, 48 персонажей, студия автора и лаборатория GARRITO. Публикации и охваты пока показаны как концепция.";
            case "music": return "Вокруг Планеты музыки летает Барри — объёмный 3D-кит в оранжевых очках и наушниках. Можно рассматривать планету и следить за его полётом; музыкальные игры переносятся в Unity поэтапно.";
            case "braleno": return "Второй мир GARRITO: разрушенная система Эридана. Врата Меридиана стоят на орбите у космопорта Нова Сити — гиперлуп ведёт к Вратам Эридана и станции «Перекрёсток». Полёт на «Страннике», карта системы и палуба; J у Врат — обратно в Меридиан.";
            case "thalassa": return "Океан-планета без суши: ржавые атоллы, паруса дрейферов, пять оазисов и затонувший квартал. Нырни, выбери рыбу-проводника и найди сокровища.";
            case "arcade": return "Семь игр из веб-каталога. В Unity доступны «Найди пару» и тренировочный заезд Tank Rush; ещё пять игр пока открываются в браузере.";
            case "challenge": return "Каталог 54 концепций для брендов. Это предложения, а не открытые конкурсы: приём заявок и выдача призов не запущены.";
            case "elysium": return "Орбитальный акселератор новых компаний. В Unity доступны семь секторов кольца и их описание; прогулка внутри станции ещё не готова.";
            case "sport": return "Мир движения и спортивных историй: бег, футбол и баскетбол. Сейчас это обзорная планета; игровые активности ещё в разработке.";
            case "knowledge": return "Планета знаний и университетских городов. В общем обзоре видна 3D-планета; учебные пространства ещё переносятся в приложение.";
            case "travel": return "Острова, горы и города будущих путешествий. Пока доступен обзор планеты, а маршруты и активности находятся в разработке.";
            default: return p.description+". Сейчас в Unity доступен обзор планеты; её внутренние активности добавляются поэтапно.";
        }
    }

    void AskNova(bool introduction) {
        // When introduction is true, a fixed prompt is used; otherwise the typed question is
        // trimmed. The call does nothing unless loading has finished and the card is open.
        if(!ready||!CardOpen) return;var p=catalog.planets[Selected];string question=introduction?"Расскажи кратко, что это за планета, что здесь уже доступно в Unity и что только планируется.":novaQuestion.text.Trim();
        // An empty question shows a hint and sends nothing.
        if(question.Length==0) {novaAnswer.text="Напиши вопрос о планете или нажми «Nova · расскажи».";return;}
        // Requires a signed-in account before any request is made.
        if(!NativeAccount.SignedIn) {novaAnswer.text="Для разговора с Nova открой «Мой аккаунт» и войди через Telegram. Доступ подтверждает владелец вселенной.";return;}
        novaAnswer.text="Nova изучает «"+p.title+"»…";novaQuestion.text="";
        // The reply arrives later through nova.OnAnswer, which is set in BuildPlanetCard.
        nova.Ask(p.title,PlanetDescription(p),question);
    }

    /// <summary>
    /// Runs only when loading has finished, no navigation is in progress and the card is open. Each
    /// known id opens its own scene; any other id opens a web page whose path comes from WebRoute.
    /// </summary>
    public void OpenSelected() {
        if(!ready||NativeNavigation.Busy||!CardOpen) return;
        string id=catalog.planets[Selected].id;
        // CityEntry is set before Go so the city scene knows which entrance to use.
        if(id=="city") {NativeNavigation.CityEntry="square";NativeNavigation.Go("NativeCity");}
        else if(id=="cinema") NativeNavigation.Go("NativeCinema");
        else if(id=="business") NativeNavigation.Go("NativeBusiness");
        else if(id=="family") NativeNavigation.Go("NativeFamily");
        else if(id=="fame") NativeNavigation.Go("NativeFame");
        else if(id=="insecta") NativeNavigation.Go("PartnerDemo");
        else if(id=="thalassa") NativeNavigation.Go("NativeOcean");
        else if(id=="braleno") Braleno.Meridian.BralenoMeridian.Enter();
        else if(id=="arcade"||id=="challenge"||id=="elysium") {NativeNavigation.WorldId=id;NativeNavigation.Go("NativeContentWorld");}
        else Application.OpenURL("https://universe.example"+WebRoute(id));
    }

    /// <summary>
    /// Ids not listed here become a planet query parameter. EscapeDataString keeps unusual
    /// characters in the id valid inside the URL.
    /// </summary>
    static string WebRoute(string id) {
        switch(id) { case "sport": return "/sport"; case "music": return "/music"; case "travel": return "/travel"; case "knowledge": return "/world?activity=knowledge"; case "portal": case "archive": return "/world?activity=story"; case "family": return "/family"; case "astrochamber": return "/astrochamber"; case "frontiera": return "/frontiera/quests"; default: return "/world?planet="+Uri.EscapeDataString(id); }
    }

    /// <summary>
    /// Yaw and pitch come from how far the planet sits from the overview focus, and distance comes
    /// from the size of its rendered bounds.
    /// </summary>
    void FocusSelected() {
        var planetPosition=catalog.planets[Selected].position;
        var direction=planetPosition-OverviewFocus;
        // Turns 1.9 degrees for each unit of horizontal offset, clamped to ±62. For example, a
        // planet 20 units to the right gives −32 + 38 = 6.
        targetYaw=-32f+Mathf.Clamp(direction.x*1.9f,-62f,62f);
        // Pitch is 22 plus 0.35 degrees per unit of height, clamped to ±7; the "sport" planet is
        // fixed at 8.
        targetPitch=catalog.planets[Selected].id=="sport"?8:22+Mathf.Clamp(direction.y*.35f,-7f,7f);
        var bounds=new Bounds(planetPosition,Vector3.one*catalog.planets[Selected].radius*2f);
        // The bounds start as a cube one planet diameter wide and grow to hold every enabled
        // renderer under the model, so parts that stick out still fit in view.
        foreach(var r in models[Selected].GetComponentsInChildren<Renderer>()) if(r.enabled)bounds.Encapsulate(r.bounds);
        // Sets the distance at which a sphere of radius extents.magnitude fills half the field of
        // view, tightened by 0.92 and clamped to 19–90. For example, extents of (3,3,3) give 5.196
        // / sin(21.5°) × 0.92 ≈ 13.0, which the clamp raises to 19.
        targetDistance=Mathf.Clamp(bounds.extents.magnitude/Mathf.Sin(cameraView.fieldOfView*.5f*Mathf.Deg2Rad)*.92f,19,90);
        // Moves the focus sideways off the bounds centre by min(3.3, 12% of distance), which is
        // 2.28 at distance 19.
        targetFocus=bounds.center+Quaternion.Euler(-targetPitch,targetYaw,0)*Vector3.right*Mathf.Min(3.3f,targetDistance*.12f);
        // The "music" planet ignores the bounds centre: it uses at least 27 units of distance and
        // a fixed 5.5-unit offset from the planet's position.
        if(catalog.planets[Selected].id=="music"){
            targetDistance=Mathf.Max(targetDistance,27f);
            targetFocus=planetPosition+Quaternion.Euler(-targetPitch,targetYaw,0)*Vector3.right*5.5f;
        }
    }

    void Update() {
        // Layout is checked before the early return, so the UI still adapts while the account
        // panel is open. Camera easing does not run then, so the camera holds still.
        ApplyHubLayout();
        if(!cameraView || NativeAccount.Open) return;
        if (Input.GetKeyDown(KeyCode.F11)) ToggleScreen();
        // True while an input field is focused. Hotkeys are suppressed so letters typed into
        // search or Nova do not trigger them.
        bool typing=EventSystem.current && EventSystem.current.currentSelectedGameObject && EventSystem.current.currentSelectedGameObject.activeInHierarchy && EventSystem.current.currentSelectedGameObject.GetComponent<InputField>();
        if(!typing && Input.GetKeyDown(KeyCode.Tab)) ToggleDirectory();
        if(!typing && Input.GetKeyDown(KeyCode.R)) Overview();
        // Escape closes the directory first and the card on a second press.
        if(!typing && Input.GetKeyDown(KeyCode.Escape)) { if(DirectoryOpen) SetDirectory(false); else if(CardOpen) Overview(); }
        // Wraps around: the last index plus one gives 0.
        if(!typing && ready && Input.GetKeyDown(KeyCode.RightArrow)) Select((Selected+1) % catalog.planets.Length);
        // Adding the length before subtracting keeps the modulo from going negative. For example,
        // index 0 of 14 goes to 13.
        if(!typing && ready && Input.GetKeyDown(KeyCode.LeftArrow)) Select((Selected+catalog.planets.Length-1) % catalog.planets.Length);
        if(!typing && ready && Input.GetKeyDown(KeyCode.Return)) OpenSelected();
        if (NativeDevice.Mobile) TouchInput();
        else {
        bool ui = EventSystem.current && EventSystem.current.IsPointerOverGameObject();
        // Right button, middle button or Shift+left starts a pan, but only when the pointer is not
        // over UI.
        if(Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2) || (Input.GetMouseButtonDown(0) && Input.GetKey(KeyCode.LeftShift))) { if(!ui){panning=true;lastMouse=Input.mousePosition;} }
        // A left press starts orbiting only when no pan started, so Shift+left pans and does not
        // also rotate.
        if (Input.GetMouseButtonDown(0) && !ui && !panning) { press = Input.mousePosition; pressed = true; }
        if(panning){if(Input.GetMouseButton(1)||Input.GetMouseButton(2)||(Input.GetMouseButton(0)&&Input.GetKey(KeyCode.LeftShift))){Vector2 now=Input.mousePosition;Pan(now-lastMouse);lastMouse=now;}}
        if (pressed && Input.GetMouseButton(0)) {
            // Each unit of raw mouse movement turns the view 2 degrees. Pitch uses the same 5–78
            // clamp as touch.
            targetYaw += Input.GetAxisRaw("Mouse X") * 2f; targetPitch = Mathf.Clamp(targetPitch - Input.GetAxisRaw("Mouse Y") * 2f,5,78);
        }
        if (Input.GetMouseButtonUp(0)) {
            // A release counts as a click when the mouse moved less than 8 px since the press and
            // the ray hits a planet within 250 units.
            if (pressed && Vector2.Distance(press, Input.mousePosition) < 8f && !ui &&
                Physics.Raycast(cameraView.ScreenPointToRay(Input.mousePosition), out var hit, 250)) {
                PlanetTarget touched = hit.collider.GetComponentInParent<PlanetTarget>();
                if (touched) Select(touched.Index);
            } pressed = false;
        } if(!Input.GetMouseButton(0)&&!Input.GetMouseButton(1)&&!Input.GetMouseButton(2))panning=false;
        // Each scroll notch changes the distance by 2 units, within 13–145. Scrolling over UI is
        // skipped, so lists scroll without zooming the camera.
        if(!ui) targetDistance = Mathf.Clamp(targetDistance - Input.mouseScrollDelta.y * 2f,13,145);
        }
        // Frame-rate independent easing. At 60 fps the blend is about 0.088 and at 30 fps about
        // 0.167, and two 60 fps steps cover the same 0.167, so the camera settles at the same
        // speed at either rate.
        float blend = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 5.5f);
        focus = Vector3.Lerp(focus, targetFocus, blend);
        // Yaw keeps adding up without bounds, so LerpAngle takes the shorter way round. Pitch is
        // always clamped, so a plain Lerp is enough.
        yaw = Mathf.LerpAngle(yaw, targetYaw, blend);
        pitch = Mathf.Lerp(pitch, targetPitch, blend);
        distance = Mathf.Lerp(distance, targetDistance, blend);
        // Places the camera on a sphere of radius distance around the focus; a positive pitch
        // lifts it above the focus.
        cameraView.transform.position = focus + Quaternion.Euler(-pitch, yaw, 0f) * new Vector3(0, 0, distance);
        cameraView.transform.LookAt(focus);
        // Sets each emerging material's emission to red × (0.35 + 0.22·sin⁶). The sixth power
        // makes short, sharp peaks, and the +i phase staggers the planets so they do not pulse
        // together.
        for (int i = 0; i < pulses.Count; i++) pulses[i].SetColor("_EmissionColor",new Color(.7f,.018f,.035f)*(.35f+.22f*Mathf.Pow(Mathf.Sin(Time.time*.8f+i),6f)));
    }

    void ToggleScreen() {
        // Switches between windowed mode and a full-screen window.
        Screen.fullScreenMode = Screen.fullScreen ? FullScreenMode.Windowed : FullScreenMode.FullScreenWindow;
    }

    /// <summary>
    /// Each call makes a new copy of the base material, so every fallback planet gets its own
    /// instance; the pulse effect relies on this. The emission colour is the tint scaled by
    /// strength.
    /// </summary>
    Material Glow(string hex, float strength = 1f) {
        ColorUtility.TryParseHtmlString(hex, out Color color);
        Material m = new Material(baseMaterial) { color = color };
        m.EnableKeyword("_EMISSION");
        m.SetColor("_EmissionColor", color * strength);
        return m;
    }

    /// <summary>
    /// Creates a primitive placed and scaled in the parent's local space, so it picks up the
    /// planet's displayScale.
    /// </summary>
    GameObject Primitive(PrimitiveType kind, Transform parent, Vector3 pos, Vector3 size, Material mat) {
        var o = GameObject.CreatePrimitive(kind);
        o.transform.SetParent(parent, false);
        o.transform.localPosition = pos;
        o.transform.localScale = size;
        o.GetComponent<Renderer>().sharedMaterial = mat;
        // The built-in collider is removed so raycasts hit only the root's SphereCollider, which
        // carries PlanetTarget.
        Destroy(o.GetComponent<Collider>());
        return o;
    }

    /// <summary>
    /// Always creates a sphere with a diameter of twice the radius. Emerging planets get a fixed
    /// dark material added to pulses and no decoration; every other planet gets a shape chosen by
    /// its id.
    /// </summary>
    void Fallback(Transform parent, NativePlanet p) {
        Material mat = Glow(p.emerging ? "#291929" : p.color, p.emerging ? .2f : .25f);
        Primitive(PrimitiveType.Sphere, parent, Vector3.zero, Vector3.one * p.radius * 2f, mat);
        if (p.emerging) { pulses.Add(mat); return; }
        Material beacon = Glow(p.color, 1.4f);
        if (p.id == "family") {
            string[] colors = { "#ffd16b", "#ffa4ac", "#8ad8d1", "#c8a8e7", "#eff1a3" };
            for (int i = 0; i < colors.Length; i++) {
                // Five flattened spheres set 72 degrees apart on a circle of radius 1.8 at height
                // 2.6.
                float angle = i * Mathf.PI * 2f / colors.Length;
                Primitive(PrimitiveType.Sphere, parent, new Vector3(Mathf.Sin(angle) * 1.8f, 2.6f, Mathf.Cos(angle) * 1.8f), new Vector3(1.3f, .48f, 1.3f), Glow(colors[i], .45f));
            }
            Primitive(PrimitiveType.Sphere, parent, new Vector3(0, 2.8f, 0), Vector3.one * .9f, Glow("#ffe29f", 1f));
        } else if (p.id == "portal") {
            // Forty cubes 9 degrees apart on an upright ring of radius 2.8, centred 3 units up in
            // the XY plane.
            for (int i = 0; i < 40; i++) {
                float angle = i * Mathf.PI * 2f / 40f;
                Primitive(PrimitiveType.Cube, parent, new Vector3(Mathf.Cos(angle) * 2.8f, 3f + Mathf.Sin(angle) * 2.8f, 0), new Vector3(.35f, .35f, .45f), beacon);
            }
        } else if (p.id == "cinema") {
            Primitive(PrimitiveType.Cube, parent, new Vector3(0,3,0), new Vector3(5f, 2.8f, .25f), beacon);
            // A screen, with two rows of five seats in front of it at x = (i−2)·0.8, which runs
            // from −1.6 to 1.6.
            for (int row = 0; row < 2; row++) for (int i = 0; i < 5; i++) Primitive(PrimitiveType.Cube, parent, new Vector3((i - 2) * .8f, 1.2f, 1f + row * .7f), new Vector3(.55f, .55f, .5f), beacon);
        } else if (p.id == "business") {
            // Three floors 0.68 units apart, each with side walls at x = ±1.9, topped by a roof
            // slab.
            for (int floor = 0; floor < 3; floor++) {
                Primitive(PrimitiveType.Cube, parent, new Vector3(0, 1.7f + floor * .68f, 0), new Vector3(4.5f, .13f, 3f), beacon);
                for (int side = -1; side <= 1; side += 2) Primitive(PrimitiveType.Cube, parent, new Vector3(side * 1.9f, 2f + floor * .68f, 0), new Vector3(.09f, .65f, 2.8f), beacon);
            }
            Primitive(PrimitiveType.Cube, parent, new Vector3(0,3.9f,0), new Vector3(5f,.22f,3.4f), beacon);
        } else {
            // The default shape is five columns 0.7 apart; their heights step by i % 3, which
            // gives 0, 0.4, 0.8, 0, 0.4.
            for (int i=0;i<5;i++) Primitive(PrimitiveType.Cube, parent, new Vector3((i-2)*.7f,2.5f+(i%3)*.4f,0), new Vector3(.55f,2f,.6f), beacon);
        }
    }

    /// <summary>
    /// Reads false if the panel component does not exist yet.
    /// </summary>
    bool CardOpen => cardMotion && cardMotion.Visible;
    bool DirectoryOpen => directoryMotion && directoryMotion.Visible;

    /// <summary>
    /// The reference resolution is 1440×900, and matchWidthOrHeight = 1 scales by height alone, so
    /// the usable width changes with the aspect ratio; ApplyHubLayout adjusts for that. The
    /// directory is built after the connection panel, which sits at the same position, so the
    /// directory draws on top as the later sibling.
    /// </summary>
    void BuildUI() {
        hubCanvas = NativeUI.Canvas(transform);
        hubCanvas.GetComponent<CanvasScaler>().referenceResolution = new Vector2(1440,900);
        hubCanvas.GetComponent<CanvasScaler>().matchWidthOrHeight = 1;
        hubRoot = NativeUI.Content(hubCanvas);
        hubHeader = NativeHubGlass.Box(hubRoot, "Orbital navigation", new Vector2(22,-20), new Vector2(1396,76));
        NativeHubGlass.Orb(hubHeader, new Vector2(20,-22), 32, NativeHubGlass.Accent);
        NativeHubGlass.Label(hubHeader, catalog.realm.name.ToUpperInvariant(), new Vector2(68,-12), new Vector2(240,30), 23, null, true);
        NativeHubGlass.Label(hubHeader, catalog.realm.universe.ToUpperInvariant(), new Vector2(69,-43), new Vector2(200,22), 11, NativeHubGlass.Muted);
        progress=NativeHubGlass.Label(hubHeader,"Загружаем миры…",new Vector2(270,-30),new Vector2(245,24),14,NativeHubGlass.Muted);
        var account=gameObject.AddComponent<NativeAccount>();
        HeaderButton("Планеты", -348, 164, ToggleDirectory, true);
        HeaderButton("Общий вид", -194, 142, Overview);
        // On mobile, this button returns to the overview; on desktop, it toggles full screen.
        HeaderButton(NativeDevice.Mobile?"Оглядеться":"На весь экран", -18, 164, NativeDevice.Mobile?new UnityAction(Overview):new UnityAction(ToggleScreen));
        Button accountButton=NativeHubGlass.Button(hubRoot,"Мой аккаунт · P",new Vector2(-24,24),new Vector2(178,42),() => account.Show());
        // Pivot and anchors sit at the bottom-right, so (−24, 24) is measured in from that corner.
        RectTransform accountRect=(RectTransform)accountButton.transform; accountRect.pivot=accountRect.anchorMax=accountRect.anchorMin=new Vector2(1,0);
        BuildPlanetCard();
        BuildConnections();
        BuildDirectory();
        hubFooter=NativeHubGlass.Box(hubRoot,"Orbit help",new Vector2(22,24),new Vector2(820,42),new Vector2(0,0));
        NativeHubGlass.Label(hubFooter, NativeDevice.Mobile ? "Палец — вращение   /   Два пальца — сдвиг и масштаб" : "Мышь — вращение   /   ПКМ — сдвиг   /   Колесо — масштаб   /   ← → — планеты   /   Tab — каталог", new Vector2(16,-10), new Vector2(790,27), 13, NativeHubGlass.Muted);
        // Created with no text; UpdateMotionLabel fills it in after each toggle of the shared
        // motion flag.
        Button motionButton=NativeHubGlass.Button(hubRoot,"",new Vector2(-216,24),new Vector2(170,42),() => { NativeHubGlass.Motion=!NativeHubGlass.Motion; UpdateMotionLabel(); });
        RectTransform motionRect=(RectTransform)motionButton.transform; motionRect.pivot=motionRect.anchorMax=motionRect.anchorMin=new Vector2(1,0);
        motionText=motionButton.GetComponentInChildren<Text>(); UpdateMotionLabel();
        account.Build(hubRoot,false);
        // Forced last because it resizes the header, directory, list viewport and footer, all
        // created above, and needs real rect sizes before the first frame.
        ApplyHubLayout(true);
    }

    /// <summary>
    /// Anchored at the top-right, so negative x values are offsets from the right edge of the
    /// header.
    /// </summary>
    void HeaderButton(string text,float x,float width,UnityAction action,bool primary=false){Button b=NativeHubGlass.Button(hubHeader,text,new Vector2(x,-16),new Vector2(width,44),action,primary);RectTransform r=(RectTransform)b.transform;r.pivot=r.anchorMax=r.anchorMin=new Vector2(1,1);}
    void UpdateMotionLabel(){motionText.text=NativeHubGlass.Motion?"Анимация: вкл.":"Анимация: выкл.";}

    /// <summary>
    /// Builds one row per planet, 68 units apart and 62 tall. The rows stay non-interactable until
    /// Start finishes loading. The panel starts hidden.
    /// </summary>
    void BuildDirectory() {
        RectTransform panel=NativeHubGlass.Box(hubRoot,"World directory",new Vector2(22,-114),new Vector2(348,688));
        directory = panel.gameObject; directoryMotion=panel.gameObject.AddComponent<NativeHubPanel>();
        NativeHubGlass.Label(panel, "МИР " + catalog.realm.name.ToUpperInvariant(), new Vector2(22,-18), new Vector2(276,20), 11, NativeHubGlass.Accent);
        NativeHubGlass.Label(panel, "Планеты рядом", new Vector2(22,-45), new Vector2(260,34), 23, null, true);
        NativeHubGlass.Button(panel,"×",new Vector2(292,-16),new Vector2(38,38),()=>SetDirectory(false)).GetComponentInChildren<Text>().alignment=TextAnchor.MiddleCenter;
        planetSearch=NativeHubGlass.Input(panel,"Найти планету…",new Vector2(18,-92),new Vector2(312,44));
        // Re-filters the list on every change to the search text.
        planetSearch.onValueChanged.AddListener(_ => FilterWorlds());
        directoryCount=NativeHubGlass.Label(panel,"",new Vector2(23,-146),new Vector2(305,22),12,NativeHubGlass.Muted);
        listContent=NativeHubGlass.Scroll(panel,"Worlds scroll",new Vector2(12,-176),new Vector2(324,495),catalog.planets.Length*68);
        listViewport=(RectTransform)listContent.parent;
        for (int i = 0; i < catalog.planets.Length; i++) {
            // index is copied per iteration so each click lambda keeps its own value rather than
            // sharing the loop counter.
            int index = i; var planet=catalog.planets[i];
            Button row=NativeHubGlass.Button(listContent,"",new Vector2(4,-i*68),new Vector2(316,62),() => Select(index)); row.name="World · "+planet.id;row.interactable=false;
            NativeHubGlass.Orb(row.transform,new Vector2(15,-18),26,PlanetColor(planet));
            var title=NativeHubGlass.Label(row.transform,planet.title,new Vector2(55,-10),new Vector2(238,27),17); title.resizeTextForBestFit=true;title.resizeTextMinSize=13;title.resizeTextMaxSize=17;
            NativeHubGlass.Label(row.transform,Kind(planet.id),new Vector2(55,-36),new Vector2(240,19),11,NativeHubGlass.Muted);
            directoryRows.Add(row.gameObject); rowEffects.Add(row.GetComponent<NativeHubButton>());
        }
        FilterWorlds();
        directoryMotion.Show(false);
    }

    /// <summary>
    /// Matches the query case-insensitively as a substring of the title or the kind label. Matching
    /// rows are stacked with no gaps; for example, matches at rows 0, 3 and 5 land at 0, −68 and
    /// −136. directoryRows[i] always belongs to catalog.planets[i].
    /// </summary>
    void FilterWorlds() {
        if(!listContent) return;
        string query=(planetSearch.text??"").Trim();int visible=0;
        for(int i=0;i<directoryRows.Count;i++){
            bool match=query.Length==0||catalog.planets[i].title.IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0||Kind(catalog.planets[i].id).IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0;
            directoryRows[i].SetActive(match);if(match)((RectTransform)directoryRows[i].transform).anchoredPosition=new Vector2(4,-visible++*68);
        }
        // Content height is at least 1, and the scroll position resets to the top after each
        // filter.
        listContent.sizeDelta=new Vector2(0,Mathf.Max(1,visible*68));
        listContent.anchoredPosition=Vector2.zero;
        directoryCount.text=visible==0?"Ничего не найдено · измени запрос":string.Format("{0:00} НАПРАВЛЕНИЯ   /   ВЫБЕРИ МИР",visible);
    }

    void ToggleDirectory() { SetDirectory(!DirectoryOpen); }

    /// <summary>
    /// The directory and the connection panel share one spot on screen. Opening the directory hides
    /// the connections; closing it brings them back only when the card is open and routes exist.
    /// </summary>
    void SetDirectory(bool open) {
        directoryMotion.Show(open);
        if(open)connectionsMotion.Show(false);
        else if(CardOpen&&connectionsAvailable)connectionsMotion.Show(true);
        // Clears the UI selection if it was inside the directory, so the typing check in Update
        // stops blocking hotkeys once the search box is hidden.
        if (!open && EventSystem.current && EventSystem.current.currentSelectedGameObject && EventSystem.current.currentSelectedGameObject.transform.IsChildOf(directory.transform)) EventSystem.current.SetSelectedGameObject(null);
    }

    /// <summary>
    /// Hiding the card also hides the connections and clears the flag, so a later
    /// SetDirectory(false) does not bring back routes for a card that is closed.
    /// </summary>
    void ShowCard(bool visible) { cardMotion.Show(visible); if(!visible){connectionsMotion.Show(false);connectionsAvailable=false;} }

    /// <summary>
    /// The card is anchored top-right. entryText is the label of the entry button itself, rewritten
    /// for each planet by Select.
    /// </summary>
    void BuildPlanetCard() {
        cardRect=NativeHubGlass.Box(hubRoot,"Planet story",new Vector2(-22,-114),new Vector2(418,650),new Vector2(1,1));
        planetCard=cardRect.gameObject;cardMotion=planetCard.AddComponent<NativeHubPanel>();
        planetAccent=NativeHubGlass.Line(cardRect,new Vector2(25,-1),new Vector2(368,2),NativeHubGlass.Accent);
        planetKind=NativeHubGlass.Label(cardRect,"ПЛАНЕТА МЕРИДИАНА",new Vector2(24,-25),new Vector2(326,22),11,NativeHubGlass.Accent);title=NativeHubGlass.Label(cardRect,"",new Vector2(24,-63),new Vector2(364,78),27,null,true);
        title.resizeTextForBestFit=true;title.resizeTextMinSize=19;title.resizeTextMaxSize=27;
        NativeHubGlass.Button(cardRect,"×",new Vector2(356,-16),new Vector2(40,40),Overview).GetComponentInChildren<Text>().alignment=TextAnchor.MiddleCenter;
        detail=NativeHubGlass.Label(cardRect,"",new Vector2(24,-155),new Vector2(370,132),17,new Color(.77f,.83f,.89f));detail.resizeTextForBestFit=true;detail.resizeTextMinSize=15;detail.resizeTextMaxSize=17;
        entryText=NativeHubGlass.Button(cardRect,"Открыть планету",new Vector2(24,-309),new Vector2(370,52),OpenSelected,true).GetComponentInChildren<Text>();entryText.resizeTextForBestFit=true;entryText.resizeTextMinSize=13;entryText.resizeTextMaxSize=17;
        NativeHubGlass.Line(cardRect,new Vector2(24,-388),new Vector2(370,1),new Color(.6f,.8f,.86f,.14f));
        NativeHubGlass.Orb(cardRect,new Vector2(25,-410),19,new Color(.72f,.62f,1));
        NativeHubGlass.Label(cardRect,"NOVA",new Vector2(55,-407),new Vector2(85,27),16,null,true);
        NativeHubGlass.Label(cardRect,"Твой проводник",new Vector2(140,-410),new Vector2(245,23),13,NativeHubGlass.Muted);
        RectTransform answerBox=NativeHubGlass.Scroll(cardRect,"Nova answer",new Vector2(16,-443),new Vector2(386,90),620); novaAnswer=NativeHubGlass.Label(answerBox,"",new Vector2(9,-5),new Vector2(366,604),15,new Color(.72f,.79f,.85f));
        NativeHubGlass.Button(cardRect,"Расскажи о планете",new Vector2(24,-544),new Vector2(370,40),()=>AskNova(true));
        novaQuestion=NativeHubGlass.Input(cardRect,"Спросить Nova…",new Vector2(24,-595),new Vector2(308,40));
        NativeHubGlass.Button(cardRect,"→",new Vector2(342,-595),new Vector2(52,40),()=>AskNova(false)).GetComponentInChildren<Text>().alignment=TextAnchor.MiddleCenter;
        // The Nova client is a child of the hub. OnAnswer writes only while the card is open, so a
        // reply arriving after the card closes is dropped.
        nova=new GameObject("Native Nova text client").AddComponent<NativeNovaClient>();nova.transform.SetParent(transform,false);nova.OnAnswer=answer=>{if(novaAnswer&&CardOpen)novaAnswer.text=answer;};
        cardMotion.Show(false);
    }

    /// <summary>
    /// Sits at the same position as the directory and starts hidden; SetDirectory and
    /// UpdateConnections decide when it shows.
    /// </summary>
    void BuildConnections() {
        connectionsRect=NativeHubGlass.Box(hubRoot,"Connected worlds",new Vector2(22,-114),new Vector2(348,306));
        connectionPanel=connectionsRect.gameObject;connectionsMotion=connectionPanel.AddComponent<NativeHubPanel>();
        NativeHubGlass.Label(connectionsRect,"ПРОДОЛЖИ ПУТЕШЕСТВИЕ",new Vector2(22,-22),new Vector2(310,24),11,NativeHubGlass.Accent);
        routeCount=NativeHubGlass.Label(connectionsRect,"Маршруты",new Vector2(22,-50),new Vector2(304,37),21,null,true);
        connectionContent=NativeHubGlass.Scroll(connectionsRect,"Routes scroll",new Vector2(12,-104),new Vector2(324,188),180);
        connectionsMotion.Show(false);
    }

    /// <summary>
    /// Rebuilds the route rows for a planet. Routes are matched in either direction, routes whose
    /// other end is not in the catalog are skipped, and rows are placed 70 units apart.
    /// </summary>
    void UpdateConnections(NativePlanet planet) {
        if(!connectionContent)return;
        foreach(Transform child in connectionContent) Destroy(child.gameObject);
        int count=0;
        foreach(var route in catalog.routes) {
            string other=route.from==planet.id?route.to:route.to==planet.id?route.from:null;
            if(other==null) continue;
            int index=Array.FindIndex(catalog.planets,p=>p.id==other);
            if(index<0) continue;
            // Any route kind not listed here is labelled as a shuttle.
            string kind=route.kind=="hyperloop"?"ГИПЕРЛУП":route.kind=="bridge"?"МОСТ":route.kind=="flight"?"ПОЛЁТ":"ШАТТЛ";
            // route and index are per-iteration variables, so each row's lambda travels its own
            // route.
            Button row=NativeHubGlass.Button(connectionContent,"",new Vector2(4,-count*70),new Vector2(316,62),()=>TravelTo(route,index));
            NativeHubGlass.Label(row.transform,kind,new Vector2(15,-8),new Vector2(270,19),10,NativeHubGlass.Accent);
            var label=NativeHubGlass.Label(row.transform,catalog.planets[index].title+"  →",new Vector2(15,-28),new Vector2(285,28),16);
            label.resizeTextForBestFit=true;label.resizeTextMinSize=12;label.resizeTextMaxSize=16;count++;
        }
        connectionContent.sizeDelta=new Vector2(0,Mathf.Max(1,count*70));connectionContent.anchoredPosition=Vector2.zero;
        // The panel shows only when routes exist and the directory is closed.
        routeCount.text="Маршруты · "+count.ToString("00");connectionsAvailable=count>0;connectionsMotion.Show(connectionsAvailable&&!DirectoryOpen);
    }

    /// <summary>
    /// Shows the kind and realm line, tints the accent line and label, and highlights only the
    /// directory row whose index matches Selected.
    /// </summary>
    void UpdateSelectedLook(NativePlanet p) {
        planetKind.text=Kind(p.id).ToUpperInvariant()+"  /  "+catalog.realm.name.ToUpperInvariant();
        planetAccent.color=planetKind.color=PlanetColor(p);
        for(int i=0;i<rowEffects.Count;i++)rowEffects[i].Selected=i==Selected;
    }

    void BuildPlanetNames() {
        orbitNameRoot=new GameObject("Meridian planet names",typeof(RectTransform)).GetComponent<RectTransform>();
        // Stretched over the whole hub and made the first sibling, so labels draw behind every
        // other hub panel.
        orbitNameRoot.SetParent(hubRoot,false);orbitNameRoot.SetAsFirstSibling();orbitNameRoot.anchorMin=Vector2.zero;orbitNameRoot.anchorMax=Vector2.one;orbitNameRoot.offsetMin=orbitNameRoot.offsetMax=Vector2.zero;
        foreach(var planet in catalog.planets) {
            var text=NativeHubGlass.Label(orbitNameRoot,planet.title,Vector2.zero,new Vector2(220,32),16,new Color(.93f,.9f,1,.7f));
            // Labels ignore raycasts so they never block clicks on the planets beneath them.
            text.alignment=TextAnchor.MiddleCenter;text.raycastTarget=false;text.horizontalOverflow=HorizontalWrapMode.Overflow;
            text.rectTransform.anchorMin=text.rectTransform.anchorMax=text.rectTransform.pivot=Vector2.one*.5f;
            var shadow=text.gameObject.AddComponent<Shadow>();shadow.effectColor=new Color(.02f,.01f,.06f,.8f);shadow.effectDistance=new Vector2(0,-1);
            text.gameObject.SetActive(false);orbitNames.Add(text);
        }
    }

    /// <summary>
    /// Runs after Update has moved the camera, so labels follow this frame's view. Labels are
    /// placed greedily in catalog order: the first label wins, and any later label overlapping an
    /// already placed one is hidden.
    /// </summary>
    void LateUpdate() {
        if(!orbitNameRoot||!cameraView) return;
        nameRects.Clear();
        for(int i=0;i<orbitNames.Count;i++) {
            var text=orbitNames[i];
            bool show=ready&&!CardOpen&&!traveling&&!NativeAccount.Open;
            if(show){
                // The anchor point sits 1.2 units above the planet's top, using the radius scaled
                // by the root's y scale.
                Vector3 screen=cameraView.WorldToScreenPoint(models[i].position+Vector3.up*(catalog.planets[i].radius*models[i].localScale.y+1.2f));
                // A label shows only when its point is inside the clip range and at least 70 px
                // from the sides, 90 px from the bottom and 110 px from the top.
                show=screen.z>cameraView.nearClipPlane&&screen.z<cameraView.farClipPlane&&screen.x>70&&screen.x<Screen.width-70&&screen.y>90&&screen.y<Screen.height-110;
                if(show&&RectTransformUtility.ScreenPointToLocalPointInRectangle(orbitNameRoot,screen,null,out var local)) {
                    // Each label is at least 80 units wide, or its text width plus 12 if that is
                    // larger.
                    float width=Mathf.Max(80,text.preferredWidth+12);
                    var candidate=new Rect(local-new Vector2(width*.5f,16),new Vector2(width,32));
                    foreach(var placed in nameRects) if(candidate.Overlaps(placed)){show=false;break;}
                    if(show) {text.rectTransform.sizeDelta=new Vector2(width,32);text.rectTransform.anchoredPosition=local;nameRects.Add(candidate);}
                } else show=false;
            }
            // Calls SetActive only when the state changes.
            if(text.gameObject.activeSelf!=show)text.gameObject.SetActive(show);
        }
    }

    /// <summary>
    /// Runs every frame but returns early unless the hub size changed by at least one unit or force
    /// is set. ForceUpdateCanvases makes the rect size valid during the build.
    /// </summary>
    void ApplyHubLayout(bool force=false) {
        if(!hubCanvas)return;
        if(force) Canvas.ForceUpdateCanvases();
        Vector2 size=((RectTransform)hubRoot).rect.size;
        if(!force && (size-layoutSize).sqrMagnitude<1) return;
        layoutSize=size;
        hubHeader.sizeDelta=new Vector2(size.x-44,76);
        // The progress label is hidden once the width is 1250 or less.
        progress.gameObject.SetActive(size.x>1250);
        RectTransform panel=(RectTransform)directory.transform;
        // The directory fills the height minus 202, with a floor of 490; the list viewport is 190
        // shorter. For example, a height of 900 gives a 698 panel and a 508 viewport.
        float height=Mathf.Max(490,size.y-202);panel.sizeDelta=new Vector2(348,height);
        listViewport.sizeDelta=new Vector2(324,height-190);
        // The footer is capped at 820 wide and shrinks by 448 from the full width, leaving room
        // for the two bottom-right buttons.
        hubFooter.sizeDelta=new Vector2(Mathf.Min(820,size.x-448),42);
        Text footer=hubFooter.GetComponentInChildren<Text>();((RectTransform)footer.transform).sizeDelta=new Vector2(hubFooter.sizeDelta.x-32,27);footer.resizeTextForBestFit=true;footer.resizeTextMinSize=10;footer.resizeTextMaxSize=13;
    }

    /// <summary>
    /// Lightens the parsed colour 30% toward white, so pure red (1,0,0) becomes (1,0.3,0.3). A
    /// colour that fails to parse falls back to the accent colour.
    /// </summary>
    static Color PlanetColor(NativePlanet p){return ColorUtility.TryParseHtmlString(p.color,out Color c)?Color.Lerp(c,Color.white,.3f):NativeHubGlass.Accent;}
    /// <summary>
    /// The kind label is shown on directory rows, used by the search filter and shown on the card
    /// header; unknown ids get a generic label.
    /// </summary>
    static string Kind(string id) { switch(id) { case "city":return "Город и события";case "cinema":return "Кино и истории";case "thalassa":return "Океан и приключения";case "music":return "Музыка и Барри";case "business":return "Бизнес и медиа";case "family":return "Семья и игры";case "fame":return "Авторы и творчество";case "insecta":return "Живая экосистема";case "braleno":return "Второй мир · разрушенная система"; case "sport":return "Спорт и движение"; case "knowledge":return "Наука и обучение"; case "travel":return "Открытия и путешествия"; default:return"Исследование планеты"; } }
}}
