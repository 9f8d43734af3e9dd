/*
 * Boots the NativeTankTraining scene and checks the race against its track JSON resource, the
 * countdown, keyboard and hold-button driving, scripted Step calls and the exit buttons. Race and
 * Radius are looked up on every read. Radius is the player tank's distance from the origin in the
 * XZ plane, which the steering test compares before and after turning. The data test rewrites the
 * track file on disk and restores it in finally, so tests that run after it see the original data.
 */
using System.Globalization;
using System.IO;
using Garrito.Universe;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    public class TankTests
    {
        static NativeTankTraining Race => Object.FindAnyObjectByType<NativeTankTraining>();
        static float Radius => new Vector2(GameObject.Find("Player tank").transform.position.x, GameObject.Find("Player tank").transform.position.z).magnitude;

        [Fact]
        public void RaceBootsWithSixRacersAndTheTrackFromItsData()
        {
            using var boot = new Boot("NativeTankTraining", 2);
            var data = Resources.Load<TextAsset>("Native/tank-rush-track").text;
            Assert.True(Race.Ready);
            Assert.Equal(6, Race.RacerCount);
            Assert.Equal(42, Race.TargetCount);
            // The race's track length, formatted to two decimals in the invariant culture, must
            // appear word for word in the JSON text.
            Assert.Contains("\"length\": " + Race.TrackLength.ToString("0.00", CultureInfo.InvariantCulture), data);
            Assert.Contains("Круг 1/3 · Место 6/6 · Бутылки 0 / Скорость 0 км/ч · Время 0.0 с", Boot.Screen);
        }

        [Fact]
        public void MissingOrShortTrackStopsTheBoot()
        {
            // The original text is kept so that finally can write it back even if an assertion
            // fails.
            var file = Path.Combine(Resources.Root, "Native", "tank-rush-track.json");
            var kept = File.ReadAllText(file);
            try
            {
                // Only two points make a short track: the boot must log invalid data and leave
                // zero racers; deleting the file must then log missing data.
                File.WriteAllText(file, "{ \"length\": 1507.8, \"points\": [ { \"x\": 0, \"z\": 240 }, { \"x\": 12.56, \"z\": 239.67 } ] }");
                using (var boot = new Boot("NativeTankTraining", 2))
                {
                    Assert.Contains("Tank Rush track data invalid", boot.Log);
                    Assert.False(Race.Ready);
                    Assert.Equal(0, Race.RacerCount);
                }
                File.Delete(file);
                using (var boot = new Boot("NativeTankTraining", 2))
                {
                    Assert.Contains("Tank Rush track data missing", boot.Log);
                    Assert.False(Race.Ready);
                }
            }
            finally { File.WriteAllText(file, kept); }
        }

        [Fact]
        public void EnterCountsDownAndTheKeysDrive()
        {
            using var boot = new Boot("NativeTankTraining", 2);
            Host.Key(KeyCode.Return);
            Assert.Contains("Старт через 3…", Boot.Screen);
            Host.Seconds(3);
            Assert.Contains("Поехали!", Boot.Screen);
            Host.Key(KeyCode.W, 120);
            // 120 frames of W must reach exactly 158 km/h, and 30 frames of S then drop the speed
            // to 104.
            Assert.Contains(Boot.Screen, l => l.Contains("Скорость 158 км/ч"));
            Host.Key(KeyCode.S, 30);
            Assert.Contains(Boot.Screen, l => l.Contains("Скорость 104 км/ч"));
            var radius = Radius;
            Host.Key(KeyCode.D, 30);
            // 30 frames of D must change the distance from the centre by more than 3 units.
            Assert.True(Mathf.Abs(Radius - radius) > 3f);
        }

        [Fact]
        public void SteppingWithThrottleDrivesAlongTheTrackAndPicksUpABottle()
        {
            using var boot = new Boot("NativeTankTraining", 2);
            var rival = GameObject.Find("Rival tank 1").transform.position;
            // StartRace replaces the Enter key, and 3.1 s outlasts the three-second countdown.
            Race.StartRace();
            Host.Seconds(3.1f);
            // 150 steps of 1/60 s at full throttle with no steering are 2.5 s of driving; progress
            // must land between 50 and 70, bottle 1 must be gone and bottle 2 must remain.
            for (int i = 0; i < 150; i++) Race.Step(1 / 60f, 1, 0);
            Assert.InRange(Race.PlayerProgress, 50f, 70f);
            Assert.Null(GameObject.Find("Fresh Bar bottle 1"));
            Assert.NotNull(GameObject.Find("Fresh Bar bottle 2"));
            // One frame lets the HUD show the collected bottle.
            Host.Frames(1);
            Assert.Contains(Boot.Screen, l => l.StartsWith("Круг 1/3 · Место 6/6 · Бутылки 1 /"));
            Assert.NotEqual(rival, GameObject.Find("Rival tank 1").transform.position);
        }

        [Fact]
        public void ThreeLapsFinishWithThePlaceAndTheBottlesOfEveryLap()
        {
            using var boot = new Boot("NativeTankTraining", 2);
            Race.StartRace();
            Host.Seconds(3.1f);
            // 6000 steps of 1/60 s are 100 s at full throttle, enough to finish first with 84
            // bottles; Enter then resets the HUD to its starting line.
            for (int i = 0; i < 6000; i++) Race.Step(1 / 60f, 1, 0);
            Assert.Contains("Финиш! Место 1 из 6 · бутылок: 84. Enter — новый заезд", Boot.Screen);
            Host.Key(KeyCode.Return);
            Assert.Contains("Круг 1/3 · Место 6/6 · Бутылки 0 / Скорость 0 км/ч · Время 0.0 с", Boot.Screen);
        }

        [Fact]
        public void MobileHoldButtonsDrive()
        {
            // ForceMobile is static, so finally resets it for the tests that follow.
            NativeDevice.ForceMobile = true;
            try
            {
                using var boot = new Boot("NativeTankTraining", 2);
                Host.Key(KeyCode.Return);
                Host.Seconds(3);
                // Holding the pointer at this screen point for 60 frames must reach 81 km/h.
                Host.Pointer(1326, 99);
                Host.Mouse(0, "down"); Host.Frames(60); Host.Mouse(0, "up");
                Assert.Contains(Boot.Screen, l => l.Contains("Скорость 81 км/ч"));
            }
            finally { NativeDevice.ForceMobile = false; }
        }

        [Fact]
        public void ExitsGoToTheArcadeAndTheWebGame()
        {
            using var boot = new Boot("NativeTankTraining", 2);
            // The web exit shows up in the log as an OpenURL call; WorldId is cleared before each
            // of the arcade button and Escape, so each must set it on its own, and the content
            // world's failed load must appear in the log.
            Assert.True(Host.Click("Полная веб-игра ↗"));
            Assert.Contains("Application.OpenURL https://games.example/world?activity=tanks", boot.Log);
            NativeNavigation.WorldId = null;
            Assert.True(Host.Click("←  К играм"));
            Assert.Equal("arcade", NativeNavigation.WorldId);
            NativeNavigation.WorldId = null;
            Host.Key(KeyCode.Escape);
            Assert.Equal("arcade", NativeNavigation.WorldId);
            Assert.Contains("Scene 'NativeContentWorld' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.", boot.Log);
        }
    }
}
