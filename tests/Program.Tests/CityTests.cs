/*
 * Drives the NativeCity scene end to end through simulated keys, clicks and time from Host, then
 * checks the state the NativeCity component and the on-screen lines report. Each test opens its
 * own Boot in a using block, so it is disposed when the test ends. Most tests start directly in
 * NativeCity, and one starts from the Universe hub. Three helpers find the live city, look up a
 * catalogue place, and measure ground distance. Inputs and waits are counted in frames or seconds,
 * so movement and camera checks use ranges or tolerances rather than exact values.
 */
using System;
using System.IO;
using System.Linq;
using Garrito.Universe;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    public class CityTests
    {
        /// <summary>
        /// Looked up again on every access, so it always reflects the NativeCity in the scene
        /// loaded at that moment. FindAnyObjectByType returns null when there is none.
        /// </summary>
        static NativeCity City => UnityEngine.Object.FindAnyObjectByType<NativeCity>();
        /// <summary>
        /// Re-reads the catalogue on every call and returns the first city place with a matching
        /// id. It returns null when no id matches, and the .entry access in a caller would then
        /// throw.
        /// </summary>
        static NativePlace Place(string id) => Array.Find(NativeCatalog.Read().city, p => p.id == id);
        /// <summary>
        /// Ground-plane distance: the height difference is zeroed before taking the magnitude, so a
        /// raised entry still counts as reached. For example, (3,5,4) against (0,0,0) gives 5
        /// rather than about 7.07.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) { var d = a - b; d.y = 0; return d.magnitude; }

        [Fact]
        public void CityBootsFromTheHubWithEveryPlaceAsADistrict()
        {
            // Starts in the Universe hub, so this test covers entering the city through the hub's
            // Tab, click and Return sequence.
            using var boot = new Boot("Universe");
            Host.Key(KeyCode.Tab);
            Host.Click("Нова Сити");
            Host.Key(KeyCode.Return);
            // Sixty frames give the scene switch and city setup time to finish before anything is
            // checked.
            Host.Frames(60);
            Assert.Equal("NativeCity", Host.ActiveScene);
            Assert.True(City.Ready);
            // This boot path is expected to log the foundation-missing marker and still reach
            // Ready.
            Assert.Contains("GARRITO_CITY_FOUNDATION_MISSING", boot.Log);
            // Every catalogue place needs a GameObject named by its id that carries a
            // NativeDistrict bound to that same place. A missing object makes GameObject.Find
            // return null and the test throw.
            Assert.All(NativeCatalog.Read().city, p => Assert.Equal(p.id, GameObject.Find(p.id).GetComponent<NativeDistrict>().Place.id));
            // At start one of 16 zones is held in memory. The version suffix comes from
            // Application.version, so the expected text follows the build.
            Assert.Contains("Зоны в памяти: 1 / 16 · прогулка · v" + Application.version, Boot.Screen);
            Assert.True(City.IsDistrictLoaded("nova-hall"));
        }

        [Fact]
        public void KeysWalkTurnAndRunTheVisitorAndTheCameraFollows()
        {
            using var boot = new Boot("NativeCity");
            var visitor = City.Visitor.transform; var eye = Camera.main.transform;
            var start = visitor.position;
            // Holding Up for 60 frames must cover 2 to 3 units on the ground and move the visitor
            // toward negative z.
            Host.Key(KeyCode.UpArrow, 60);
            float walked = Flat(visitor.position, start);
            Assert.InRange(walked, 2f, 3f);
            Assert.True(visitor.position.z < start.z);
            // The camera trails the visitor by 4 to 4.5 units horizontally while walking.
            Assert.InRange(Flat(eye.position, visitor.position), 4f, 4.5f);
            Host.Key(KeyCode.RightArrow, 30);
            // After 30 frames of Right, forward no longer points almost straight along -z.
            Assert.True(visitor.forward.z > -.9f);
            start = visitor.position;
            // Shift with Up over the same 60 frames must cover more than twice the plain walk
            // distance.
            Host.Key(new[] { KeyCode.LeftShift, KeyCode.UpArrow }, 60);
            Assert.True(Flat(visitor.position, start) > walked * 2f);
            // C removes the horizontal offset between camera and visitor, down to 0.01.
            Host.Key(KeyCode.C);
            Assert.InRange(Flat(eye.position, visitor.position), 0f, .01f);
        }

        [Fact]
        public void PlacesMenuTogglesAndItsKeysVisitPlaces()
        {
            using var boot = new Boot("NativeCity");
            // Escape opens the menu and M closes it, so the two keys toggle the same menu.
            Host.Key(KeyCode.Escape);
            Assert.True(City.MenuOpen);
            Host.Key(KeyCode.M);
            Assert.False(City.MenuOpen);
            var spawn = City.Visitor.transform.position;
            // With the menu closed, the number key is ignored and the visitor stays exactly at
            // spawn.
            Host.Key(KeyCode.Alpha1);
            Host.Frames(3);
            Assert.Equal(spawn, City.Visitor.transform.position);
            Host.Key(KeyCode.Escape);
            // With the menu open, Alpha1 places the visitor at the bank entry, loads the bank
            // district and closes the menu.
            Host.Key(KeyCode.Alpha1);
            Host.Frames(3);
            Assert.True(Flat(City.Visitor.transform.position, Place("bank").entry) < .01f);
            Assert.True(City.IsDistrictLoaded("bank"));
            Assert.False(City.MenuOpen);
            Host.Key(KeyCode.Escape);
            // F3 is also a place key. It targets coast-artdeco with a looser 0.1 tolerance.
            Host.Key(KeyCode.F3);
            Host.Frames(3);
            Assert.True(Flat(City.Visitor.transform.position, Place("coast-artdeco").entry) < .1f);
            Host.Key(KeyCode.Escape);
            // Alpha6 must lead to a load attempt for a scene named Waterfront, which the log
            // records as failed.
            Host.Key(KeyCode.Alpha6);
            Host.Frames(2);
            Assert.Contains(boot.Log, l => l.StartsWith("Scene 'Waterfront' couldn't be loaded"));
        }

        [Fact]
        public void BusAndSpaceportCarryTheVisitorAndTheMenuWaitsForTheCity()
        {
            using var boot = new Boot("NativeCity", 4);
            // The first click and 60 frames leave the visitor still off the bus. The second click
            // boards within one second and blocks the visitor's input.
            Host.Key(KeyCode.M);
            Assert.True(Host.Click("Автобус 01"));
            Host.Frames(60);
            var visitor = City.Visitor;
            Assert.False(City.Bus.Onboard);
            Assert.True(Host.Click("Автобус 01"));
            Host.Seconds(1);
            Assert.True(City.Bus.Onboard);
            Assert.True(visitor.InputBlocked);
            // Eight seconds of riding end the trip with the visitor at the pub entry.
            Host.Seconds(8);
            Assert.False(City.Bus.Onboard);
            Assert.True(Flat(visitor.transform.position, Place("pub").entry) < .01f);
            Host.Key(KeyCode.Escape);
            // F5 opens the spaceport panel, which shows the terminal A heading.
            Host.Key(KeyCode.F5);
            Assert.True(City.Spaceport.PanelOpen);
            Assert.Contains("КОСМОПОРТ NOVA · ТЕРМИНАЛ A", Boot.Screen);
            // Choosing terminal C moves the visitor to x above -50.
            Assert.True(Host.Click("Терминал C"));
            Assert.True(visitor.transform.position.x > -50f);
            // A single Escape closes both the spaceport panel and the menu.
            Host.Key(KeyCode.Escape);
            Assert.False(City.Spaceport.PanelOpen);
            Assert.False(City.MenuOpen);
        }

        [Fact]
        public void OverviewFramesTheWholeCityAndEscReturnsToTheWalk()
        {
            using var boot = new Boot("NativeCity");
            var walkView = Camera.main.transform.position;
            // After 30 frames of overview, all 16 districts are loaded.
            Host.Key(KeyCode.V);
            Host.Frames(30);
            Assert.True(City.OverviewActive);
            Assert.Equal(16, City.LoadedDistricts);
            var bounds = City.OverviewBounds();
            // The overview camera focuses on the centre of OverviewBounds. The bounds must reach
            // at least the top of the Terminal A renderer, and the camera must sit above 500.
            Assert.Equal(bounds.center, City.Overview.Focus);
            Assert.True(bounds.max.y >= GameObject.Find("Terminal A").GetComponent<Renderer>().bounds.max.y);
            Assert.True(Camera.main.transform.position.y > 500f);
            // Escape leaves the overview without opening the menu and returns the camera to within
            // 0.01 of the walk position captured before V.
            Host.Key(KeyCode.Escape);
            Host.Frames(2);
            Assert.False(City.OverviewActive);
            Assert.False(City.MenuOpen);
            Assert.True(Vector3.Distance(walkView, Camera.main.transform.position) < .01f);
        }

        [Fact]
        public void SeatInNovaHallStopsTheWalkUntilTheVisitorStands()
        {
            using var boot = new Boot("NativeCity");
            Host.Key(KeyCode.M);
            // Three frames let the visit settle before the hall programme button is clicked.
            Host.Key(KeyCode.H);
            Host.Frames(3);
            Assert.True(Host.Click("Nova Hall · программа"));
            Assert.True(Host.Click("Занять место"));
            var seat = City.Visitor.transform.position;
            // While seated, 30 frames of Up leave z unchanged to two decimal places.
            Host.Key(KeyCode.UpArrow, 30);
            Assert.True(City.Hall.Seated);
            Assert.Equal(seat.z, City.Visitor.transform.position.z, 2);
            // Standing and closing the panel restore walking, which must then gain more than 0.5
            // units toward -z.
            Assert.True(Host.Click("Встать"));
            Assert.True(Host.Click("Закрыть"));
            Host.Key(KeyCode.UpArrow, 30);
            Assert.True(City.Visitor.transform.position.z < seat.z - .5f);
        }

        [Fact]
        public void WheelRideLiftsTheVisitorAndAVisitSetsThemDown()
        {
            using var boot = new Boot("NativeCity");
            Host.Key(KeyCode.M);
            Host.Key(KeyCode.Alpha0);
            Host.Frames(3);
            Assert.True(Host.Click("Колесо · прокатиться"));
            // Ten seconds into the ride the visitor is more than 20 units up.
            Host.Seconds(10);
            Assert.True(City.Activities.Riding);
            Assert.True(City.Visitor.transform.position.y > 20f);
            Host.Key(KeyCode.M);
            // Visiting the bank during the ride ends it and sets the visitor down at the bank
            // entry.
            Host.Key(KeyCode.Alpha1);
            Host.Frames(3);
            Assert.False(City.Activities.Riding);
            Assert.True(Flat(City.Visitor.transform.position, Place("bank").entry) < .01f);
        }

        [Fact]
        public void LeavingTheCityLoadsTheUniverse()
        {
            using var boot = new Boot("NativeCity");
            // Clicking the leave button switches the active scene to Universe within two frames.
            Assert.True(Host.Click("Во вселенную"));
            Host.Frames(2);
            Assert.Equal("Universe", Host.ActiveScene);
        }

        [Fact]
        public void AStationPlaysItsClipOverTheCityUntilSwitchedOff()
        {
            using var boot = new Boot("NativeCity");
            // Takes the first AudioSource under NativeCity as the one the station plays through.
            var source = City.GetComponentInChildren<AudioSource>();
            // The && makes the station click happen only if the music button click succeeded.
            Assert.True(Host.Click("Музыка") && Host.Click("Марина"));
            // The station clip loops, is named marina, and its title appears in the now-playing
            // line.
            Assert.True(source.isPlaying && source.loop);
            Assert.Equal("marina", source.clip.name);
            Assert.Contains("Сейчас играет: Марина · лаунж у воды", Boot.Screen);
            // Switching off stops the source, and the now-playing line changes.
            Assert.True(Host.Click("Выключить"));
            Assert.False(source.isPlaying);
            Assert.Contains("Сейчас играет: тишина", Boot.Screen);
        }

        [Fact]
        public void CrowdPanelChangesThePopulation()
        {
            using var boot = new Boot("NativeCity");
            Host.Key(KeyCode.N);
            Assert.Contains("ЖИВОЙ ГОРОД · NPC", Boot.Screen);
            // Picking 200 blocks the visitor's input while the panel is open. It sets Population
            // and creates exactly 200 children under the crowd object.
            Assert.True(Host.Click("200"));
            Assert.True(City.Visitor.InputBlocked);
            Assert.Equal(200, City.Crowd.Population);
            Assert.Equal(200, GameObject.Find("City crowd").transform.childCount);
            // Waits 1.2 seconds so the on-screen count line can refresh.
            Host.Seconds(1.2f);
            Assert.Contains(Boot.Screen, l => l.StartsWith("В городе: 200 · видно: "));
            // Only part of the crowd is visible, and every visible member falls into exactly one
            // of the near, medium and far bands.
            Assert.True(City.Crowd.Visible > 0 && City.Crowd.Visible < 200);
            Assert.Equal(City.Crowd.Visible, City.Crowd.Near + City.Crowd.Medium + City.Crowd.Far);
        }

        [Fact]
        public void BenchmarkWritesItsReportAndRestoresThePopulation()
        {
            // A unique temp folder is used for each run, and PROGRAM_DATA points there so the
            // report file lands in it.
            var folder = Path.Combine(Path.GetTempPath(), "garrito-city-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("PROGRAM_DATA", folder);
            try
            {
                using var boot = new Boot("NativeCity");
                Host.Key(KeyCode.N);
                Host.Click("100");
                // A second B stops the benchmark early and leaves the chosen population of 100 in
                // place.
                Host.Key(KeyCode.B);
                Host.Seconds(3);
                Assert.True(City.Crowd.Benchmarking);
                Host.Key(KeyCode.B);
                Assert.Contains("Замер остановлен. Можно запустить снова.", Boot.Screen);
                Assert.Equal(100, City.Crowd.Population);
                // The comparison runs four populations, and 33 seconds are allowed for it to
                // finish.
                Assert.True(Host.Click("Сравнить 50 / 100 / 200 / 300"));
                Host.Seconds(33);
                Assert.False(City.Crowd.Benchmarking);
                Assert.Equal(100, City.Crowd.Population);
                // The report lists its rows in the order 50, 100, 200, 300, the log gets a JSON
                // line, and the population goes back to 100.
                var report = JsonUtility.FromJson<NativeCrowdHud.Report>(File.ReadAllText(Path.Combine(folder, "crowd-benchmark.json")));
                Assert.Equal(new[] { 50, 100, 200, 300 }, report.rows.Select(r => r.population));
                Assert.Contains(boot.Log, l => l.StartsWith("CROWD_BENCHMARK {"));
            }
            finally { Environment.SetEnvironmentVariable("PROGRAM_DATA", null); Directory.Delete(folder, true); }
        }
    }
}
