/*
 * Boots the Universe hub scene and checks it against NativeCatalog: planets, routes, directory
 * search, selection by keys, clicks, camera ray and touch, route flights, opening worlds and
 * links, the account panel and the Nova chat. Index turns a catalog id into the position that
 * Hub.Selected holds, so expectations follow the catalog order. Tests that leave for another scene
 * register SceneProbe under that scene's name in Boot, then look for the probe and for the missing
 * Hub. Static state (ForceMobile, the Telegram sign-in, the Nova URL variable) is reset in finally
 * blocks.
 */
using System;
using System.Linq;
using System.Threading;
using Garrito.Universe;
using Telegram.Login;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    public class UniverseTests
    {
        static UniverseHub Hub => UnityEngine.Object.FindAnyObjectByType<UniverseHub>();
        /// <summary>
        /// Array.FindIndex returns -1 for an unknown id, which matches no selection.
        /// </summary>
        static int Index(string id) => Array.FindIndex(NativeCatalog.Read().planets, p => p.id == id);

        [Fact]
        public void HubBootsWithEveryCatalogPlanetAndItsRoutes()
        {
            using var boot = new Boot("Universe");
            var catalog = NativeCatalog.Read();
            Assert.Equal(catalog.planets.Length, Hub.LoadedPlanets);
            // City is the planet selected at boot.
            Assert.Equal(Index("city"), Hub.Selected);
            Assert.Contains("18 планета · врата Эридана", Boot.Screen);
            Assert.All(catalog.planets, p => Assert.NotNull(GameObject.Find(p.id).GetComponent<PlanetTarget>()));
            Assert.Equal(catalog.routes.Length, GameObject.Find("Transit routes").transform.childCount);
            // Dot(-forward, -position) equals Dot(forward, position), so every star's forward must
            // point away from the origin.
            Assert.All(GameObject.Find("Stars").GetComponentsInChildren<MeshRenderer>(), s => Assert.True(Vector3.Dot(-s.transform.forward, -s.transform.position) > 0));
        }

        [Fact]
        public void HeaderCountsMeridianPlanetsWhileTheyLoad()
        {
            using var boot = new Boot("Universe", 3);
            Assert.Contains(Boot.Screen, l => l.EndsWith("/ 18 планет Меридиана"));
        }

        [Fact]
        public void SearchFiltersTheDirectoryByTitleOrKind()
        {
            using var boot = new Boot("Universe");
            // Tab opens the directory, and each Type replaces the query; an empty query brings
            // back all 19 entries.
            Host.Key(KeyCode.Tab);
            Host.Type("сити");
            Assert.Contains("01 НАПРАВЛЕНИЯ   /   ВЫБЕРИ МИР", Boot.Screen);
            Assert.NotNull(GameObject.Find("World · city"));
            Assert.Null(GameObject.Find("World · cinema"));
            Host.Type("барри");
            Assert.NotNull(GameObject.Find("World · music"));
            Host.Type("нет такой");
            Assert.Contains("Ничего не найдено · измени запрос", Boot.Screen);
            Host.Type("");
            Assert.Contains("19 НАПРАВЛЕНИЯ   /   ВЫБЕРИ МИР", Boot.Screen);
        }

        [Fact]
        public void SelectingFillsTheCardAndARouteFliesToItsDestination()
        {
            using var boot = new Boot("Universe");
            Host.Key(KeyCode.Tab);
            Assert.True(Host.Click("Таласса"));
            Assert.Equal(Index("thalassa"), Hub.Selected);
            var screen = Boot.Screen;
            Assert.Contains("Погрузиться в Талассу · Enter", screen);
            Assert.Contains("ОКЕАН И ПРИКЛЮЧЕНИЯ  /  МЕРИДИАН", screen);
            Assert.Contains("Маршруты · 02", screen);
            // The left arrow moves from thalassa to insecta; the route to the city keeps insecta
            // selected one second in and must switch to city by 2.5 seconds, when the card shows
            // 08 routes.
            Host.Key(KeyCode.LeftArrow);
            Assert.Equal(Index("insecta"), Hub.Selected);
            Assert.True(Host.Click("Нова Сити  →"));
            Host.Seconds(1);
            Assert.Equal(Index("insecta"), Hub.Selected);
            Host.Seconds(1.5f);
            Assert.Equal(Index("city"), Hub.Selected);
            Assert.Contains("Маршруты · 08", Boot.Screen);
        }

        [Fact]
        public void OverviewDuringAFlightKeepsTheCardClosed()
        {
            using var boot = new Boot("Universe");
            Host.Key(KeyCode.RightArrow);
            Assert.True(Host.Click("Нова Сити  →"));
            Host.Frames(20);
            // R twenty frames into the flight must leave cinema, the planet the right arrow chose,
            // selected and keep the city card closed.
            Host.Key(KeyCode.R);
            Host.Seconds(3);
            Assert.Equal(Index("cinema"), Hub.Selected);
            Assert.DoesNotContain("Войти в Нова Сити · Enter", Boot.Screen);
        }

        [Fact]
        public void ClickOnAPlanetSelectsItThroughTheCameraRay()
        {
            using var boot = new Boot("Universe", 240);
            var planet = GameObject.Find("fame").transform.position;
            // Clicking where the planet projects on screen means the selection can only come
            // through a camera ray.
            var point = Camera.main.WorldToScreenPoint(planet);
            Host.Pointer(point.x, point.y);
            Host.Mouse(0);
            Assert.Equal(Index("fame"), Hub.Selected);
        }

        [Fact]
        public void OpeningAPlanetGoesToItsWorld()
        {
            // Registers SceneProbe under NativeCity so that the loaded city scene can be detected.
            using (var boot = new Boot("Universe", 60, ("NativeCity", typeof(SceneProbe))))
            {
                // Enter before anything is picked in the directory must leave the hub scene
                // active; after Нова Сити is chosen, Enter loads the city at its square entry and
                // the Hub is gone.
                Host.Key(KeyCode.Return);
                Assert.Equal("Universe", Host.ActiveScene);
                Host.Key(KeyCode.Tab);
                Host.Click("Нова Сити");
                Host.Key(KeyCode.Return);
                Assert.Equal("NativeCity", Host.ActiveScene);
                Assert.Equal("square", NativeNavigation.CityEntry);
                Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<SceneProbe>());
                Assert.Null(Hub);
            }
            using (var boot = new Boot("Universe"))
            {
                // arcade sets WorldId and fails to load the content world scene, as logged; sport
                // and astrochamber log OpenURL calls and leave the hub scene active.
                Hub.Select(Index("arcade"));
                Hub.OpenSelected();
                Host.Frames(2);
                Assert.Equal("arcade", NativeNavigation.WorldId);
                Assert.Contains("Scene 'NativeContentWorld' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.", boot.Log);
                Hub.Select(Index("sport"));
                Hub.OpenSelected();
                Assert.Contains("Application.OpenURL https://universe.example/sport", boot.Log);
                Hub.Select(Index("astrochamber"));
                Hub.OpenSelected();
                Assert.Contains("Application.OpenURL https://universe.example/astrochamber", boot.Log);
                Assert.Equal("Universe", Host.ActiveScene);
            }
        }

        [Fact]
        public void BralenoLeavesTheReturnMarkerForTheFlight()
        {
            using (var boot = new Boot("Universe", 60, ("BralenoFlight", typeof(SceneProbe))))
            {
                Hub.Select(Index("braleno"));
                Hub.OpenSelected();
                Host.Frames(2);
                Assert.Equal("BralenoFlight", Host.ActiveScene);
                // The return marker must still exist after the BralenoFlight load.
                Assert.NotNull(GameObject.Find("Meridian Return (Universe)"));
            }
        }

        [Fact]
        public void AccountPanelBlocksTheHubAndRefusesAnUnapprovedSignIn()
        {
            using var boot = new Boot("Universe");
            Assert.True(Host.Click("Мой аккаунт · P"));
            Assert.True(NativeAccount.Open);
            int selected = Hub.Selected;
            Host.Key(KeyCode.RightArrow);
            // While the account panel is open, the right arrow must not change the selection.
            Assert.Equal(selected, Hub.Selected);
            Assert.True(Host.Click("Войти через Telegram"));
            // An unapproved Telegram sign-in shows the refusal and stays signed out; after Escape
            // the arrow moves the selection again.
            Assert.Contains("Вход не подтверждён. Доступ подтверждает владелец вселенной.", Boot.Screen);
            Assert.False(NativeAccount.SignedIn);
            Host.Key(KeyCode.Escape);
            Assert.False(NativeAccount.Open);
            Host.Key(KeyCode.RightArrow);
            Assert.NotEqual(selected, Hub.Selected);
        }

        [Fact]
        public void AskNovaNeedsASignInThenAnswersAboutThePlanet()
        {
            using var boot = new Boot("Universe");
            using var nova = new Nova.NovaService();
            // Points the client at the local NovaService; finally clears the variable and signs
            // out.
            Environment.SetEnvironmentVariable("GARRITO_NOVA_URL", nova.Url);
            try
            {
                Hub.Select(Index("thalassa"));
                Host.Click("Расскажи о планете");
                Assert.Contains("Для разговора с Nova открой «Мой аккаунт» и войди через Telegram. Доступ подтверждает владелец вселенной.", Boot.Screen);
                // Approval comes after the first request, which must be refused and show the
                // sign-in hint.
                TelegramLogin.Approve("tester");
                Host.Type("где здесь сокровища?");
                Host.Click("→");
                var deadline = DateTime.UtcNow.AddSeconds(10);
                // Polls one frame and 5 ms at a time for up to 10 seconds until the answer line
                // appears.
                while (!Boot.Screen.Any(l => l.StartsWith("«Таласса»")) && DateTime.UtcNow < deadline) { Host.Frames(1); Thread.Sleep(5); }
                Assert.Contains("«Таласса»: Нырни, выбери рыбу-проводника и найди сокровища.", Boot.Screen);
            }
            finally { TelegramLogin.SignOut(); Environment.SetEnvironmentVariable("GARRITO_NOVA_URL", null); }
        }
            [Fact]
        public void KeysButtonsAndTheOrbitCameraSteerTheOverview()
        {
            using var boot = new Boot("Universe", 120);
            var eye = Camera.main.transform;
            // F11 enters full screen and the button leaves it; the motion button turns
            // NativeHubGlass.Motion off and its label to выкл.
            Host.Key(KeyCode.F11);
            Assert.True(Screen.fullScreen);
            Assert.True(Host.Click("На весь экран"));
            Assert.False(Screen.fullScreen);
            Assert.True(Host.Click("Анимация: вкл."));
            Assert.False(NativeHubGlass.Motion);
            Assert.Contains("Анимация: выкл.", Boot.Screen);
            Host.Click("Анимация: выкл.");
            var before = eye.rotation;
            // Dragging from (300, 300) to (700, 400) must turn the camera by more than 10 degrees
            // within 60 frames, and scrolling 10 must bring it closer to the hub.
            Host.Pointer(300, 300); Host.Mouse(0, "down"); Host.Pointer(500, 350); Host.Pointer(700, 400); Host.Mouse(0, "up");
            Host.Frames(60);
            Assert.True(Quaternion.Angle(before, eye.rotation) > 10f);
            float distance = Vector3.Distance(eye.position, Hub.transform.position);
            Host.Scroll(10); Host.Frames(60);
            Assert.True(Vector3.Distance(eye.position, Hub.transform.position) < distance);
            Host.Key(KeyCode.Tab);
            Host.Click("Fame");
            Host.Key(KeyCode.Tab);
            // The first Escape closes the directory and leaves the Fame card showing; the second
            // closes the card within 20 frames.
            Host.Key(KeyCode.Escape);
            Assert.Contains("Войти на Fame · Enter", Boot.Screen);
            Host.Key(KeyCode.Escape);
            Host.Frames(20);
            Assert.DoesNotContain("Войти на Fame · Enter", Boot.Screen);
        }

        [Fact]
        public void MobileLayoutTakesTouchesInsteadOfTheMouse()
        {
            NativeDevice.ForceMobile = true;
            try
            {
                using var boot = new Boot("Universe", 240);
                Assert.Contains("Палец — вращение   /   Два пальца — сдвиг и масштаб", Boot.Screen);
                var point = Camera.main.WorldToScreenPoint(GameObject.Find("music").transform.position);
                Host.Pointer(point.x, point.y);
                Host.Mouse(0);
                // On the mobile layout a mouse click must leave the default city selected, while a
                // touch at the same point selects music.
                Assert.Equal(Index("city"), Hub.Selected);
                Host.Touch(point);
                Host.Frames(15);
                Assert.Equal(Index("music"), Hub.Selected);
                Assert.Contains("Открыть веб-версию ↗", Boot.Screen);
                var before = Camera.main.transform.rotation;
                // This touch with two points must turn the camera by more than 10 degrees within
                // 60 frames.
                Host.Touch(new Vector2(200, 200), new Vector2(500, 260));
                Host.Frames(60);
                Assert.True(Quaternion.Angle(before, Camera.main.transform.rotation) > 10f);
            }
            finally { NativeDevice.ForceMobile = false; }
        }
    }
}
