/*
 * Tests the NativeFame scene: which copy of its data it trusts, and how keys, clicks and drags
 * move between its globe, studio, directory and lab views. The data comes either from a bundled
 * JSON file or from a scene host whose address is passed through an environment variable. Open
 * sets that variable only while booting and then advances frames until the scene is ready, the
 * fallback is logged, or ten seconds pass. FameSceneServer serves a temp file, so a test can
 * rewrite it between boots and see which edits are accepted. One test edits the bundled file
 * itself and writes the original text back in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using FameScene;
using Garrito.Universe;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    public class FameTests
    {
        /// <summary>
        /// Environment variable holding the scene host address. It is cleared again once Open
        /// returns.
        /// </summary>
        const string Setting = "GARRITO_FAME_SCENE_URL";
        /// <summary>
        /// Bundled data path. Tests read it as the baseline for their edits.
        /// </summary>
        static readonly string Bundled = Path.Combine(Resources.Root, "Native", "fame.json");
        static NativeFame Fame => UnityEngine.Object.FindAnyObjectByType<NativeFame>();

        // Boots the planet with its scene host at the address given (a closed port when none) and waits until it is ready.
        static Boot Open(string url = "http://127.0.0.1:1/fame/scene.v1.json")
        {
            Environment.SetEnvironmentVariable(Setting, url);
            try
            {
                var boot = new Boot("NativeFame", 2);
                // Advances one frame at a time with a 2 ms sleep between frames. The fallback log
                // line ends the wait early for data that will never become Ready.
                for (var deadline = DateTime.UtcNow.AddSeconds(10); !Fame.Ready && DateTime.UtcNow < deadline && !boot.Log.Any(l => l.StartsWith("Fame scene fallback")); Thread.Sleep(2)) Host.Frames(1);
                return boot;
            }
            finally { Environment.SetEnvironmentVariable(Setting, null); }
        }

        /// <summary>
        /// Projects a world point to screen space, moves the pointer there and presses button 0.
        /// </summary>
        static void ClickAt(Vector3 world)
        {
            var point = Camera.main.WorldToScreenPoint(world);
            Host.Pointer(point.x, point.y);
            Host.Mouse(0);
        }

        [Fact]
        public void FameBootsFromTheBundledData()
        {
            // The default address is a closed port, so the scene falls back to the bundled data.
            // It reports 48 creators, 16 markets, 50 lab cells and 300 rods.
            using var boot = Open();
            Assert.True(Fame.Ready);
            Assert.Equal((48, 16, 50, 300), (Fame.CreatorCount, Fame.MarketCount, Fame.LabCellCount, Fame.LabRodCount));
            Assert.Contains("GARRITO_FAME_SCENE_SOURCE bundled schema=1 creators=48 robots=50", boot.Log);
            Assert.Contains("Глобус · 48 авторов · 16 рынков", Boot.Screen);
            Assert.Contains("@fame.author01 / Россия · Москва / музыка / охват не заявлен", Boot.Screen);
        }

        [Fact]
        public void SceneHostCopyIsUsedOnlyWhenValidWithTheSameCreators()
        {
            var file = Path.GetTempFileName();
            using var host = new FameSceneServer(file);
            try
            {
                var json = File.ReadAllText(Bundled);
                // Changing only a city name keeps the creator set intact, so the host copy is used
                // and its new city shows on screen.
                File.WriteAllText(file, json.Replace("\"Москва\"", "\"Санкт-Петербург\""));
                using (var boot = Open(host.Url))
                {
                    Assert.Equal("server", Fame.SceneSource);
                    Assert.Contains("@fame.author01 / Россия · Санкт-Петербург / музыка / охват не заявлен", Boot.Screen);
                }
                // Renaming one creator id changes the creator set, so the host copy is rejected in
                // favour of the bundled one.
                File.WriteAllText(file, json.Replace("\"author-07\"", "\"author-77\""));
                using (var boot = Open(host.Url)) Assert.Equal("bundled", Fame.SceneSource);
                // A different schemaVersion is also rejected.
                File.WriteAllText(file, json.Replace("\"schemaVersion\": 1", "\"schemaVersion\": 2"));
                using (var boot = Open(host.Url)) Assert.Equal("bundled", Fame.SceneSource);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void InvalidBundledDataStopsTheBoot()
        {
            var json = File.ReadAllText(Bundled);
            // Changing the top-level id makes the bundled data invalid. With the closed-port
            // default there is no other source, so the scene never becomes Ready and builds no lab
            // cells.
            File.WriteAllText(Bundled, json.Replace("\"id\": \"fame\"", "\"id\": \"film\""));
            try
            {
                using var boot = Open();
                Assert.Contains("Fame scene fallback is missing or invalid", boot.Log);
                Assert.False(Fame.Ready);
                Assert.Equal(0, Fame.LabCellCount);
            }
            finally { File.WriteAllText(Bundled, json); }
        }

        [Fact]
        public void ViewsDirectoryCreatorsMarketsAndTheScalePreview()
        {
            using var boot = Open();
            // S switches to view 1, the studio.
            Host.Key(KeyCode.S);
            Assert.Equal(1, Fame.View);
            Assert.Contains("Студия · путь одной истории", Boot.Screen);
            var globe = Fame.GlobeRotation;
            // Left from the first creator moves the selection to index 47, the last of 48. Over 60
            // frames the globe turns by more than 20 degrees.
            Host.Key(KeyCode.LeftArrow);
            Host.Frames(60);
            Assert.Equal(47, Fame.SelectedCreator);
            Assert.True(Quaternion.Angle(globe, Fame.GlobeRotation) > 20f);
            Host.Key(KeyCode.G);
            Host.Key(KeyCode.Tab);
            // The directory lists all 48 creators under one parent.
            Assert.Equal(48, GameObject.Find("48  Автор 48  ·  ОАЭ").transform.parent.childCount);
            // Directory labels are one-based: entry 07 selects index 6.
            Assert.True(Host.Click("07  Автор 07  ·  Бразилия"));
            Assert.Equal(6, Fame.SelectedCreator);
            // The market button jumps the selection to index 9, shown as author 10 on screen.
            Assert.True(Host.Click("Рынок →"));
            Assert.Equal(9, Fame.SelectedCreator);
            Assert.Contains("@fame.author10 / Индия · Мумбаи / путешествия / охват не заявлен", Boot.Screen);
            // After 120 frames the author card is clicked through its projected screen position,
            // which selects index 10.
            Host.Frames(120);
            ClickAt(GameObject.Find("Author card · author-11").transform.position);
            Assert.Equal(10, Fame.SelectedCreator);
            Host.Key(KeyCode.P);
            Assert.True(Fame.ScalePreview);
            // In scale preview, Right replaces card 11 with card 12. Unity treats the destroyed
            // card's Find result as false.
            Host.Key(KeyCode.RightArrow);
            Assert.True(GameObject.Find("Author card · author-12").activeSelf);
            Assert.False(GameObject.Find("Author card · author-11"));
            Host.Key(KeyCode.L);
            // L switches to the lab, and its heading becomes the third screen line.
            Assert.Equal("Лаборатория · визуальная модель 50 ячеек", Boot.Screen[2]);
        }

        [Fact]
        public void LabModesRobotInspectionAndTheRobotsMove()
        {
            using var boot = Open();
            Host.Key(KeyCode.L);
            Assert.Equal(2, Fame.View);
            // The platform of robot R11 must move more than 0.01 locally within one second.
            var platform = GameObject.Find("R11 · Автор 11").transform.Find("Moving platform");
            var before = platform.localPosition;
            Host.Seconds(1);
            Assert.True(Vector3.Distance(before, platform.localPosition) > .01f);
            Assert.True(Host.Click("Соцсети"));
            Assert.Equal(4, Fame.LabMode);
            Host.Key(KeyCode.Tab);
            Assert.Equal(50, GameObject.Find("R50  Автор 02").transform.parent.childCount);
            // Clicking robot R12 in the list selects cell 11 and switches to lab mode 3.
            Assert.True(Host.Click("R12  Автор 12"));
            Assert.Equal((11, 3), (Fame.SelectedCell, Fame.LabMode));
            // The rear camera sits beyond z of -8.
            Assert.True(Host.Click("Сзади"));
            Assert.True(Fame.LabCameraPosition.z < -6f - 2f);
            Assert.True(Host.Click("Обзор"));
            // Clicking 0.97 units above robot R23 selects cell 22 in the same mode.
            ClickAt(GameObject.Find("R23 · Автор 23").transform.position + Vector3.up * .97f);
            Assert.Equal((22, 3), (Fame.SelectedCell, Fame.LabMode));
            // The walk-around button sets mode 1, where W moves the lab visitor.
            Assert.True(Host.Click("Обойти"));
            Assert.Equal(1, Fame.LabMode);
            var start = Fame.Visitor.transform.position;
            Host.Key(KeyCode.W, 30);
            Assert.True(Vector3.Distance(start, Fame.Visitor.transform.position) > .5f);
        }

        [Fact]
        public void DragTurnsTheGlobeAndEscLeavesAfterClosingTheDirectory()
        {
            using var boot = Open();
            Host.Frames(60);
            var globe = Fame.GlobeRotation;
            // Pressing, dragging 200 pixels to the right and releasing turns the globe by more
            // than 20 degrees.
            Host.Pointer(300, 700); Host.Mouse(0, "down"); Host.Pointer(340, 700); Host.Pointer(500, 700); Host.Mouse(0, "up");
            Host.Frames(30);
            Assert.True(Quaternion.Angle(globe, Fame.GlobeRotation) > 20f);
            // With the directory open, the first Escape only closes it. The second Escape leaves
            // for Universe.
            Host.Key(KeyCode.Tab);
            Host.Key(KeyCode.Escape);
            Assert.Equal("NativeFame", Host.ActiveScene);
            Host.Key(KeyCode.Escape);
            Host.Frames(1);
            Assert.Equal("Universe", Host.ActiveScene);
        }
    }
}
