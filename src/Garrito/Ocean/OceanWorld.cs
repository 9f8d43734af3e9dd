/*
 * Builds the ocean scene and then drives its per-frame order. Start, a coroutine yielding across
 * frames, creates one OceanContext, makes it current, and constructs the subsystems; many
 * constructors' results are discarded and the objects are then reached through context properties,
 * as OceanCamera does with ChaseCamera. Update and LateUpdate return until Ready is set at the end
 * of Start, then tick weather, creatures, player, camera, streaming and HUD in a fixed order, with
 * OceanSystems objects last. The public members are read-outs and delegations into the context;
 * the ?. ones tolerate a missing context, the others need it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Garrito.Universe;

namespace Garrito.Ocean
{
    // The orchestrator: this file orders the per-frame sequence and assembles the scene.
    public sealed class OceanWorld : MonoBehaviour
    {
        /// <summary>
        /// Cached id for the global shader time, set from ctx.T each unpaused frame, so shader
        /// animation holds still while paused.
        /// </summary>
        static readonly int OceanTimeId = Shader.PropertyToID("_OceanTime");
        /// <summary>
        /// Water-surface height: PickOrbit looks at it, and LateUpdate tells OceanVisuals whether
        /// the camera is below 38.3.
        /// </summary>
        public const float Surface = 38f;
        public const int TotalTreasureSlots = 34;
        public static OceanFishInfo[] Fish => OceanPlayer.FishTable;

        OceanContext ctx;
        /// <summary>
        /// Game time of the last streaming pass; Update streams again only after more than 0.4 s of
        /// ctx.T.
        /// </summary>
        float streamClock;
        /// <summary>
        /// Whale carry callback, built on the first whale tick and reused on every later one.
        /// </summary>
        Action<Vector3> carry;
        /// <summary>
        /// Last zone id announced, so the zone event fires only on change.
        /// </summary>
        string lastZoneId;

        public OceanContext Context => ctx;
        public bool Ready { get; private set; }
        // Read properties, all derived from the context rather than held as world state.
        public string Stage => ctx == null ? "loading" : ctx.Stage;
        public int Found => ctx?.Treasures?.Found ?? 0;
        public int TreasureCount => ctx?.Treasures?.Count ?? 0;
        public int SchoolCount => ctx?.Fauna?.SchoolCount ?? 0;
        public Camera Cam => ctx?.Camera;
        public Transform Player => ctx?.PlayerTransform;
        public string PlayerFish => ctx?.Player?.Fish?.Name;
        public bool PlayerAnimating => ctx != null && ctx.Player != null && ctx.Player.Animating;
        /// <summary>
        /// Like StoryFloorAt, IsExplored and ToggleFullMap, this needs the context and its parts to
        /// exist, unlike the ?. read-outs.
        /// </summary>
        public bool TreasureOpening(int i) => ctx.Treasures.Opening(i);
        public int LoadedTiles => ctx?.Stream?.TileCount ?? 0;
        public int LoadedDistricts => ctx?.Stream?.DistrictCount ?? 0;

        // --- Streaming queries ---
        public bool HasDistrict(string id) => ctx?.Stream?.DistrictRoot(id) != null;
        public Transform DistrictRoot(string id) => ctx?.Stream?.DistrictRoot(id);
        public float StoryFloorAt(Vector3 point) => ctx.Floor(point);
        public int LoadedScatter => ctx?.Stream?.ScatterCount ?? 0;
        /// <summary>
        /// 750 when the context or its data is missing.
        /// </summary>
        public float WorldHalfSize => ctx?.Data?.HalfWorld ?? 750f;
        public string Zone => ctx?.Stream?.Zone ?? "";
        public int RelicCount => ctx?.Adventure?.RelicCount ?? 0;
        public int CollectedRelics => ctx?.Adventure?.Collected ?? 0;
        public string LastCollectedRelic => ctx?.Adventure?.LastCollectedId;
        /// <summary>
        /// Reads full air, 100, when there is no adventure yet.
        /// </summary>
        public float Air => ctx?.Adventure?.Air ?? 100f;
        public bool FortressWarning =>
            ctx?.Adventure != null && ctx.Adventure.FortressWarning;
        public Vector3 WhalePosition => ctx?.Whale == null ? Vector3.zero : ctx.Whale.Position;
        public int GuardCount => ctx?.Divers?.Count ?? 0;
        public int GullCount => ctx?.Gulls?.Count ?? 0;
        public Vector3 AtollMooring => ctx?.Atoll == null ? Vector3.zero : ctx.Atoll.Mooring;
        public int StoryFragments => ctx?.Story?.FragmentCount ?? 0;
        public OceanStory Story => ctx?.Story;
        public bool StoryIslandLoaded => ctx?.Story != null &&  ctx.Story.IslandLoaded;
        public int DolphinCount => ctx?.Dolphins?.Count ?? 0;
        public string WeatherState => ctx?.Weather?.State ?? "";
        public bool MinimapVisible => ctx?.Map != null && ctx.Map.Visible;
        public bool FullMapVisible => ctx?.Map != null &&  ctx.Map.FullMapVisible;
        public bool IsNight => ctx?.Sky != null && ctx.Sky.IsNight;

        // Stage transitions, delegated to the stage controller.
        public void StartDive() => ctx.Stages.StartDive();
        public void BackToOrbit() => ctx.Stages.BackToOrbit();
        public void Plunge() => ctx.Stages.Plunge();
        public void SkipDescent() => ctx.Stages.SkipDescent();
        public void Choose(int index) => ctx.Stages.Choose(index);
        public void EnterAtoll() => ctx.Stages.EnterAtoll();
        public void LeaveAtoll() => ctx.Stages.LeaveAtoll();
        public void EnterJournal() => ctx.Stages.EnterJournal();
        public void LeaveJournal() => ctx.Stages.LeaveJournal();
        public void BeginStoryFinale() => ctx.Stages.BeginStoryFinale();
        public void Exit()
        {
            // Ignores the request while a native navigation is already in progress.
            if (NativeNavigation.Busy) return;
            NativeNavigation.Go("Universe");
        }
        public void WaitUntilNight()
        {
            ctx.Sky.WaitUntilNight();
            // Reapplies sky, atmosphere, weather effects, water and caustics at once instead of on
            // the next Update.
            Environment();
        }
        // QA/test hook: force a weather state (e.g. "storm") for screenshot capture.
        public void SetWeatherForQa(string state) => ctx.Weather?.Set(state, true);

        // --- Public surface (thin delegations) ----
        public void Message(string message) => ctx?.Toasts?.Message(message);
        public void RefreshMapMarkers() => ctx?.Map?.RefreshMarkers();
        public bool IsExplored(Vector3 point) => ctx.Map.IsExplored(point);
        public void RevealRumor(string id, float webX, float webZ) =>
            ctx?.Map?.RevealRumor(id, webX, webZ);
        public void ToggleFullMap() => ctx.Map.ToggleFullMap();
        public void SnapCamera() => ctx?.ChaseCamera?.Snap();
        public void TryOpen()
        {
            // Only in play; the first handler that applies wins: the atoll, then a relic pickup,
            // then the nearest treasure.
            if (ctx.Stage != "play") return;
            Vector3 p = ctx.PlayerTransform.position;
            if (ctx.Atoll.Near(p)) { ctx.Atoll.Open(null, null); return; }
            if (ctx.Adventure.TryCollect(p)) return;
            ctx.Treasures.TryOpenNear();
        }
        // Places the fish and updates streaming around the new position.
        public void Teleport(Vector3 point)
        {
            // Unity's Transform truth test: false with no context or player, or once the object is
            // destroyed.
            if (!Player) return;
            ctx.Player.Teleport(point);
            // Streams at once so districts around the destination load now, not at the next 0.4 s
            // pass.
            ctx.Stream.Update(point);
        }
        // Places the fish just beside treasure `i`.
        public void TeleportNearTreasure(int i)
        {
            // Offset (3.5, 2, 1.5) from the treasure; there is no streaming call here, so
            // districts follow on the periodic pass.
            ctx.Player.Teleport(ctx.Treasures.Position(i) + new Vector3(3.5f, 2f, 1.5f));
        }
        // Places the fish just above the first available quarter relic.
        public bool TeleportNearRelic()
        {
            // Null when the context, the adventure or an available relic is missing.
            var rp = ctx?.Adventure?.FirstAvailableQuarterRelic();
            if (rp == null || !Player) return false;
            Teleport(rp.Value + Vector3.up);
            return true;
        }

        /// <summary>
        /// Each yield return null hands a frame back; meanwhile Ready stays false so Update and
        /// LateUpdate stay idle.
        /// </summary>
        IEnumerator Start()
        {
            // Fresh bus for this run.
            OceanBus.Reset();
            bool mobile = NativeDevice.Mobile;
            ctx = new OceanContext(this, mobile);
            // Marks this context current; OnDestroy releases it only if it still is.
            ctx.MakeCurrent();
            Application.targetFrameRate = mobile ? 30 : 60;

            var camGO = new GameObject("Ocean camera", typeof(Camera), typeof(AudioListener));
            var cam = camGO.GetComponent<Camera>();
            cam.fieldOfView = 60f;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 3000f;
            // Tagged MainCamera so Camera.main resolves to it.
            camGO.tag = "MainCamera";
            cam.GetUniversalAdditionalCameraData().renderPostProcessing = true;
            ctx.Camera = cam;

            new OceanAtmosphere(ctx, transform);
            new OceanQuality(ctx);
            ctx.Atmosphere.CreateSun();
            new OceanSky(ctx);
            ctx.Data = new OceanData();
            new OceanQuests(ctx);

            ctx.WorldRoot = new GameObject("Thalassa open ocean").transform;
            new OceanCaustics(ctx);
            // Floor sampler set before the city spawns; it is later handed to OceanAdventure.
            ctx.FloorAt = point => OceanFloor.At(ctx, point);
            var city = OceanModels.Spawn("sunken-city", Vector3.zero, ctx.WorldRoot).transform;
            ctx.City = city;
            // Each mesh under the city gets a MeshCollider sharing that mesh, giving the city
            // collision geometry.
            foreach (var mf in city.GetComponentsInChildren<MeshFilter>())
                mf.gameObject.AddComponent<MeshCollider>().sharedMesh = mf.sharedMesh;
            ctx.Caustics.Attach(city);
            // Includes inactive children; markers named spawn_<kind>_<n> are grouped into lists by
            // kind.
            foreach (var t in city.GetComponentsInChildren<Transform>(true))
            {
                if (!t.name.StartsWith("spawn_")) continue;
                // Kind runs from index 6 to the last underscore: spawn_big_fish_2 yields big_fish,
                // spawn_player_0 yields player.
                string kind = t.name.Substring(6, t.name.LastIndexOf('_') - 6);
                if (!ctx.Spawns.TryGetValue(kind, out var list))
                    ctx.Spawns[kind] = list = new List<Transform>();
                list.Add(t);
            }
            // Start point for the player, also the centre of the first streaming pass and of the
            // pick orbit.
            ctx.Start = ctx.SpawnPoint("player", 0, new Vector3(58f, 9f, -20f));
            yield return null;

            new OceanTreasures(ctx);
            new OceanFauna(ctx);
            yield return null;
            new OceanSurfaceLife(ctx);
            ctx.Gulls = new OceanGulls(ctx.Data, ctx.WorldRoot);
            ctx.Treasures.RestoreFound();
            new OceanWater(ctx);
            ctx.Visuals = new OceanVisuals(ctx.WorldRoot, mobile);
            new OceanWeatherFx(ctx);
            ctx.Weather = new OceanWeather(Message);

            // Streaming wiring: consumers subscribe to lifecycle events only.
            var stream = ctx.Stream = new OceanStreaming(ctx.Data, ctx.WorldRoot, city, mobile);
            // Handlers attach before the first stream.Update, so districts loaded around the start
            // already reach treasures, fauna and caustics.
            stream.DistrictLoaded += ctx.Treasures.OnDistrictLoaded;
            stream.DistrictLoaded += ctx.Fauna.OnDistrictLoaded;
            stream.DistrictLoaded += ctx.Caustics.OnDistrictLoaded;
            stream.DistrictUnloaded += ctx.Fauna.OnDistrictUnloaded;
            stream.DistrictUnloaded += ctx.Treasures.OnDistrictUnloaded;
            stream.Update(ctx.Start);
            // Adventure takes the stream and floor sampler, so it is built after both.
            ctx.Adventure = new OceanAdventure(ctx.Data, ctx.WorldRoot, stream, ctx.FloorAt);

            // Sea life.
            ctx.Whale = new OceanWhale(ctx.WorldRoot, mobile, Message);
            ctx.Dolphins = new OceanDolphins(ctx.WorldRoot, Message);
            ctx.Orbit = new OceanOrbit(ctx.Data, cam, Message);

            new OceanInput(ctx);
            // Camera, player and stages come after input; the chase reads ctx.Input every frame.
            new OceanCamera(ctx);
            new OceanPlayer(ctx);
            new OceanStages(ctx);
            new OceanToasts(ctx);
            new OceanMap(ctx);

            new OceanHud(ctx);
            ctx.Hud.Build();
            OceanActionBar.Create(ctx);
            ctx.Quality.Set(ctx.QualityLevel, false);
            ctx.Map.LoadExploration();

            ctx.Divers = new OceanDivers(ctx.WorldRoot, ctx.Adventure, Message, mobile);
            ctx.Atoll = new OceanAtoll(ctx.Data, this, ctx.Adventure, ctx.WorldRoot, ctx.Ui, Message);
            ctx.Story = new OceanStory(ctx.Data, this, ctx.Atoll, ctx.WorldRoot, ctx.Ui, Message);
            // Atoll and story reference each other: the story gets the atoll in its constructor,
            // the atoll gets the story here.
            ctx.Atoll.AttachStory(ctx.Story);
            ctx.Divers.NetHit += ctx.Atoll.OnNetted;
            ctx.Map.RefreshMarkers();
            ctx.Adventure.Notice += Message;
            // Looks up ctx.Player when knockback fires, not at subscription.
            ctx.Adventure.Knockback += direction => ctx.Player.Knockback(direction);

            // Systems come last; only then is Ready set and the orbit stage entered.
            OceanSystems.CreateAll(ctx);
            Ready = true;
            ctx.Stages.EnterOrbitAtBoot();
        }

        void OnDestroy()
        {
            // Nothing to release if destroyed before Start created the context.
            if (ctx == null) return;
            OceanSystems.DisposeAll(ctx);
            ctx.Story?.Release();
            // The global bus and the context are reset only if this context is still current,
            // leaving a newer one intact.
            if (OceanContext.Current == ctx)
            {
                OceanBus.Reset();
                ctx.Release();
            }
        }

        void Update()
        {
            if (!Ready) return;
            // Real step is capped at 0.05 s, so a 0.2 s hitch advances only 0.05.
            ctx.RealDt = Mathf.Min(Time.deltaTime, 0.05f);
            ctx.Hud.SyncAirGauge();
            ctx.Hud.Tick(ctx.RealDt);
            if (ctx.Paused) // modal: nothing advances
            {
                // The HUD still ran on real time above; story and systems are still called, with a
                // zero step.
                ctx.Dt = 0f;
                ctx.Story.Frame(0f);
                OceanSystems.TickAll(ctx, 0f);
                return;
            }
            // A DtOverride hook replaces the step outright; otherwise real time is scaled by
            // StepTimeScale.
            float dt = ctx.DtOverride != null
                ? ctx.DtOverride(ctx.RealDt)
                : ctx.RealDt * ctx.StepTimeScale(ctx.RealDt);
            ctx.Dt = dt;
            ctx.T += dt;
            Shader.SetGlobalFloat(OceanTimeId, ctx.T);

            // Orbit view turns fog off, ticks only orbit, label and systems, and skips the world
            // below.
            if (ctx.OrbitView)
            {
                RenderSettings.fog = false;
                ctx.Orbit.Tick(dt);
                if (ctx.Stage == "orbit") ctx.Hud.UpdateOrbitLabel();
                OceanSystems.TickAll(ctx, dt);
                return;
            }
            RenderSettings.fog = true;

            var cam = ctx.Camera;
            var weather = ctx.Weather;
            var playerTr = ctx.PlayerTransform;
            bool inPlay = ctx.Stage == "play";

            // Weather first, so every system reads this frame's visibility/storm.
            using (OceanPerf.Sample("legacy.weather"))
                weather.Tick(dt);
            // Weather visibility feeds diver sight and turret accuracy in this same frame.
            ctx.Divers.VisibilityMultiplier = weather.Visibility;
            ctx.Adventure.TurretAccuracy = weather.Visibility;
            using (OceanPerf.Sample("legacy.gulls"))
                ctx.Gulls.Tick(ctx.T, cam.transform.position.y, ctx.Mobile);
            using (OceanPerf.Sample("legacy.water"))
                ctx.Water.Tick();
            using (OceanPerf.Sample("legacy.surfaceLife"))
                ctx.SurfaceLife.Tick(dt);
            using (OceanPerf.Sample("legacy.fauna"))
                ctx.Fauna.Tick(dt);
            using (OceanPerf.Sample("legacy.dolphins"))
                ctx.Dolphins.Tick(dt, playerTr ? playerTr.position : cam.transform.position,
                    cam.transform.position, inPlay, weather.Storm, ctx.Mobile ? 150 : 300);

            if (inPlay && playerTr)
            {
                using (OceanPerf.Sample("legacy.player"))
                    ctx.Player.Tick(dt);
                // Camera follows after the player ticks, so it chases this frame's position.
                ctx.ChaseCamera.Follow(dt);
                using (OceanPerf.Sample("legacy.hudPrompt"))
                    ctx.Hud.UpdatePrompt();
                // The dolphins' air multiplier is copied in before the adventure drains air.
                ctx.Adventure.AirDrainMultiplier = ctx.Dolphins.AirDrainMultiplier;
                using (OceanPerf.Sample("legacy.adventure"))
                    ctx.Adventure.Tick(dt, playerTr.position);
                using (OceanPerf.Sample("legacy.story"))
                    ctx.Story.Tick(dt, playerTr.position, true, ctx.Whale,
                        ctx.Atoll.Lamp && ctx.Player.LampOn);
            }
            else if (ctx.Stage == "pick")
                ctx.ChaseCamera.PickOrbit();
            // Story frame runs every non-orbit frame, whatever the stage.
            ctx.Story.Frame(dt);

            using (OceanPerf.Sample("legacy.whale"))
                ctx.Whale.Tick(dt, playerTr ? playerTr.position : cam.transform.position, cam, inPlay,
                    carry ?? (carry = delta => ctx.Player.Carry(delta)));
            // Divers and atoll tick whenever a player exists, even outside play; inPlay is passed
            // to them.
            if (playerTr)
            {
                using (OceanPerf.Sample("legacy.divers"))
                    ctx.Divers.Tick(dt, playerTr.position, inPlay, ctx.IsNight,
                        ctx.Atoll.Lamp && ctx.Player.LampOn);
                using (OceanPerf.Sample("legacy.atoll"))
                    ctx.Atoll.Tick(dt, playerTr.position, inPlay, ctx.IsNight, ctx.Whale,
                        ctx.Divers.Netted);
            }

            // Throttled by game time: at 60 fps and normal time scale about every 25 frames, and
            // slowed time slows streaming too.
            if (inPlay && playerTr && ctx.T - streamClock > 0.4f)
            {
                using (OceanPerf.Sample("legacy.stream")) {
                var stream = ctx.Stream;
                stream.Update(playerTr.position); // district enter/exit events fan out here
                streamClock = ctx.T;
                ctx.Hud.SetTitle(stream.Zone);
                ctx.Map.Explore(playerTr.position); // chart the floor beneath
                ZoneChanged();
                }
            }
            using (OceanPerf.Sample("legacy.hud"))
                if (inPlay && playerTr) ctx.Hud.TickPlay();
            using (OceanPerf.Sample("legacy.map"))
                ctx.Map.TickWhale();
            ctx.Toasts.Tick();
            using (OceanPerf.Sample("legacy.environment"))
                Environment();

            // Feature objects last so they read the camera/player after this frame moved.
            OceanSystems.TickAll(ctx, dt);
        }

        void LateUpdate()
        {
            if (!Ready) return;
            // Orbit view skips stream rendering, visuals and the story late frame; system late
            // ticks always run with this frame's ctx.Dt.
            if (!ctx.OrbitView)
            {
                var cam = ctx.Camera;
                using (OceanPerf.Sample("legacy.streamRender"))
                    ctx.Stream.Render();
                using (OceanPerf.Sample("legacy.visuals"))
                    ctx.Visuals?.Tick(cam, cam.transform.position.y < Surface + 0.3f,
                        ctx.QualityLevel, ctx.Weather?.Storm ?? 0f);
                ctx.Story.LateFrame();
            }
            OceanSystems.LateTickAll(ctx, ctx.Dt);
        }

        /// <summary>
        /// Null-tolerant since OnGUI can run before Start has created the context.
        /// </summary>
        void OnGUI() { ctx?.Input?.DrawGui(); }

        // Exposure/lighting/water tint follow the current sky, weather and camera.
        internal void Environment()
        {
            ctx.Hud.SyncExitButton();
            ctx.Sky.Apply();
            ctx.Atmosphere.Apply();
            ctx.WeatherFx.Apply();
            ctx.Water.ApplyMaterial();
            ctx.Caustics.Apply();
        }

        void ZoneChanged()
        {
            // Zone fields refresh on every call; the event fires only when the id differs from the
            // last emitted one, so the first call emits unless the id is null.
            ctx.ZoneId = ctx.Stream.ZoneId;
            ctx.ZoneTitle = ctx.Stream.Zone;
            if (ctx.ZoneId == lastZoneId) return;
            lastZoneId = ctx.ZoneId;
            OceanBus.Emit("zone", new OceanEvents.ZoneInfo { Id = ctx.ZoneId, Title = ctx.ZoneTitle });
        }
    }
}
