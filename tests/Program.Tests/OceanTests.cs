/*
 * Drives the NativeOcean scene end to end through Host input and Boot, then checks OceanWorld
 * state, saved PlayerPrefs, audio and the lines shown on screen. Most tests begin with Start,
 * which wipes saves and boots the scene and can also walk the dive, pick and plunge stages into
 * free play. TalkToMara moves the player to the atoll mooring, opens the dialog and closes it
 * again. Saves are cleared only in Start, so a test that opens a second Boot without Start checks
 * what persisted across the reload. World and Audio are looked up on every read, so they always
 * resolve against the scene loaded at that moment.
 */
using System.Linq;
using Garrito.Ocean;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    public class OceanTests
    {
        /// <summary>
        /// Resolved anew on each access, so after a second Boot it finds the world of the scene
        /// loaded then.
        /// </summary>
        static OceanWorld World => Object.FindAnyObjectByType<OceanWorld>();

        // A fresh save, the scene booted, and (when asked) a dive with the first fish down to play
        // (the descent to the picker and the plunge to the fish take their time).
        static Boot Start(bool play = true)
        {
            // Clearing every PlayerPrefs key stops found chests, quest states, story pieces and
            // the mute flag from leaking between tests; Save writes the cleared state out before
            // the scene boots.
            PlayerPrefs.DeleteAll(); PlayerPrefs.Save();
            var boot = new Boot("NativeOcean", 10);
            // The waits match the stage timings checked in
            // DiveAndChooseReachPlayAndTheExitLeadsToUniverse: 2.5 s carries descent to pick, and
            // 1.3 s carries plunge to play; a failed Click fails the test here.
            if (play) { Assert.True(Host.Click("Погрузиться")); Host.Seconds(2.5f); Assert.True(Host.Click("Серебрянка")); Host.Seconds(1.3f); }
            return boot;
        }

        // From the atoll, Mara hands in the compass quest; the legend then starts chapter 1.
        static void TalkToMara()
        {
            // Puts the player two units below the atoll mooring; the two frames let the
            // interaction become available before E is pressed.
            World.Teleport(World.AtollMooring + Vector3.down * 2f);
            Host.Frames(2);
            Host.Key(KeyCode.E);
            Host.Seconds(2f);
            // Five empty circles confirm that no piece is held yet, and Escape must return the
            // world to play.
            Assert.Contains(Boot.Screen, l => l.StartsWith("Куски карты 0/5  ○○○○○"));
            Host.Key(KeyCode.Escape);
            Assert.Equal("play", World.Stage);
        }

        [Fact]
        public void BootReachesOrbitWithItsServices()
        {
            using var boot = Start(false);
            Assert.True(World.Ready);
            Assert.Equal("orbit", World.Stage);
            // TreasureCount reports three, while the Treasures service lists exactly one entry,
            // the quarter chest.
            Assert.Equal(3, World.TreasureCount);
            Assert.True(World.HasDistrict("quarter"));
            Assert.Equal("quarter-chest", World.Context.Treasures.All.Single().id);
            Assert.Equal("active", World.Context.Quests.State("compass"));
            // A non-empty triangle list shows the sea surface mesh was built during boot.
            Assert.NotEmpty(GameObject.Find("Sea surface").GetComponent<MeshFilter>().sharedMesh.triangles);
            Assert.Contains("[Погрузиться в Талассу]", Boot.Screen);
            Assert.Contains("Выйти в Галактику", Boot.Screen);
        }

        [Fact]
        public void DiveAndChooseReachPlayAndTheExitLeadsToUniverse()
        {
            using var boot = Start(false);
            Assert.True(Host.Click("Погрузиться"));
            // The stage changes on the click itself; the timed waits then carry it through pick
            // and plunge, with the camera below 50 units in pick and below the water surface in
            // play.
            Assert.Equal("descent", World.Stage);
            Host.Seconds(2.5f);
            Assert.Equal("pick", World.Stage);
            Assert.True(World.Cam.transform.position.y < 50f);
            Assert.True(Host.Click("Лимонка"));
            Assert.Equal("plunge", World.Stage);
            Host.Seconds(1.3f);
            Assert.Equal("play", World.Stage);
            Assert.True(World.Cam.transform.position.y < OceanWorld.Surface);
            Assert.Equal("Лимонка", World.PlayerFish);
            Assert.True(Host.Click("к орбите"));
            Assert.True(Host.Click("Выйти в Галактику"));
            Host.Frames(2);
            Assert.Equal("Universe", Host.ActiveScene);
        }

        [Fact]
        public void SwimmingMovesTheFishDrainsAirAndTheSurfaceRefillsIt()
        {
            using var boot = Start();
            var from = World.Player.position;
            // 120 frames of W must move the fish more than 5 units and spend air; the depth line
            // starts with a minus sign and ends in metres.
            Host.Key(KeyCode.W, 120);
            Assert.True(Vector3.Distance(from, World.Player.position) > 5f);
            Assert.True(World.Air < 100f);
            Assert.Contains(Boot.Screen, l => l.StartsWith("−") && l.EndsWith(" м"));
            float air = World.Air;
            // 240 frames of Space must bring the fish to within one unit of the surface, where air
            // rises above its earlier value.
            Host.Key(KeyCode.Space, 240);
            Assert.True(World.Player.position.y > OceanWorld.Surface - 1f);
            Assert.True(World.Air > air);
        }

        [Fact]
        public void AtZeroAirTheCurrentCarriesTheFishToTheSurface()
        {
            using var boot = Start();
            // 62 × 60 = 3720 ticks of 1/60 s feed 62 simulated seconds straight into the adventure
            // at the player's position; three real seconds later the current must have carried the
            // fish close to the surface.
            for (int i = 0; i < 62 * 60; i++) World.Context.Adventure.Tick(1f / 60f, World.Player.position);
            Host.Seconds(3f);
            Assert.True(World.Player.position.y > OceanWorld.Surface - 1.2f);
        }

        [Fact]
        public void OpeningAChestNearItCountsItFound()
        {
            using var boot = Start();
            // Pressing E away from any chest must not count a find.
            Host.Key(KeyCode.E);
            Assert.Equal(0, World.Found);
            World.TeleportNearTreasure(0);
            Host.Frames(2);
            // The regex strips rich-text tags such as bold markers, so the prompt is compared as
            // plain text.
            Assert.Contains("E — открыть сундук", Boot.Screen.Select(l => System.Text.RegularExpressions.Regex.Replace(l, "<[^>]+>", "")));
            Host.Key(KeyCode.E);
            Assert.Equal(1, World.Found);
            // The opened chest is stored under the save key that OceanSave.Key builds for it.
            Assert.Equal(1, PlayerPrefs.GetInt(OceanSave.Key("chest:quarter-chest")));
        }

        [Fact]
        public void AFragmentPickedUpAdvancesItsChapterAndJournal()
        {
            using var boot = Start();
            TalkToMara();
            var story = World.Story;
            Assert.Equal("turned-in", World.Context.Quests.State("compass"));
            Assert.Equal("active", World.Context.Quests.State("land-1"));
            Assert.Equal(1, story.Chapter);
            Host.Key(KeyCode.J);
            // Before any piece is found, the journal shows the empty chart.
            Assert.Contains("Карта пуста", Boot.Screen);
            Host.Key(KeyCode.Escape);
            World.Teleport(story.FragmentPos(1));
            // Three frames at the first piece start its cinematic; four seconds later the piece is
            // held, land-1 is turned in and chapter 2 has begun.
            Host.Frames(3);
            Assert.True(story.CinematicRunning);
            Host.Seconds(4f);
            Assert.True(story.Has(1));
            Assert.Equal("turned-in", World.Context.Quests.State("land-1"));
            Assert.Equal(2, story.Chapter);
            Assert.Contains("Первый кусок карты нашёлся в затонувшем квартале.", story.JournalEntries);
            Host.Key(KeyCode.J);
            Assert.True(story.JournalOpen);
            Assert.Equal("journal", World.Stage);
            Assert.Contains(Boot.Screen, l => l.Contains("Глава 2. Сейф Нижнего города"));
            Assert.Contains("Нижний город", Boot.Screen);
            Assert.DoesNotContain("Карта пуста", Boot.Screen);
            // The journal must hold no duplicate entries after the chapter change.
            Assert.Equal(story.JournalEntries.Distinct(), story.JournalEntries);
            Host.Key(KeyCode.Escape);
            Assert.False(story.JournalOpen);
            Assert.Equal("play", World.Stage);
            World.Teleport(World.AtollMooring + Vector3.down * 2f);
            Host.Frames(2);
            Host.Key(KeyCode.E);
            // Back at the mooring, the count reads 1/5 with the first dot filled.
            Assert.Contains(Boot.Screen, l => l.StartsWith("Куски карты 1/5  ●○○○○"));
        }

        [Fact]
        public void TheLampGatedPieceWaitsForMarasLamp()
        {
            using var boot = Start();
            var story = World.Story;
            // Restores land-3 as active and the three quests before it as turned in, each with two
            // zero counters, which jumps straight to the lamp-gated chapter.
            World.Context.Quests.Restore(new[] { "compass", "land-1", "land-2", "land-3" }.ToDictionary(q => q, q => (q == "land-3" ? "active" : "turned-in", 0, 0)));
            Assert.Equal("land-3", World.Context.Quests.Active?.Id);
            World.Teleport(story.FragmentPos(3));
            World.Teleport(story.FragmentPos(3));
            Host.Frames(3);
            // Without the lamp, the piece starts no cinematic and only shows the too-dark message.
            Assert.False(story.CinematicRunning);
            Assert.Contains("Слишком темно — без фонаря кусок не разглядеть.", Boot.Screen);
            World.Teleport(World.AtollMooring + Vector3.down * 2f);
            Host.Frames(2);
            Host.Key(KeyCode.E);
            // Taking the lamp in the dialog returns straight to play, and the same spot then
            // starts the cinematic.
            Assert.True(Host.Click("Взять фонарь"));
            Assert.Equal("play", World.Stage);
            World.Teleport(story.FragmentPos(3));
            Host.Frames(3);
            Assert.True(story.CinematicRunning);
        }

        [Fact]
        public void GiveAllThenLandfallPlaysTheFinaleToItsEnd()
        {
            using var boot = Start();
            var story = World.Story;
            // GiveAll loads the island and turns on the escort; arriving 30 units off the island
            // and 2 below it starts the finale, which holds the story stage until it ends within
            // 23 seconds.
            story.GiveAll();
            Assert.True(story.IslandLoaded);
            Assert.True(story.EscortOn);
            World.Teleport(story.IslandPosition + new Vector3(30, -2, 0));
            Host.Frames(2);
            Assert.True(story.FinaleRunning);
            Assert.Equal("story", World.Stage);
            Host.Seconds(23f);
            Assert.True(story.FinaleDone);
            Assert.Equal("play", World.Stage);
            Assert.Equal("turned-in", World.Context.Quests.State("land-finale"));
        }

        [Fact]
        public void StoryProgressSurvivesAReloadOfTheScene()
        {
            // The first boot is disposed after pieces 2 and 4 are given; the second boot skips
            // Start, so PlayerPrefs survive and the pieces, the journal entry and the unread flag
            // must come back.
            using (Start()) { World.Story.Give(2); World.Story.Give(4); }
            using var boot = new Boot("NativeOcean", 10);
            Assert.Equal(new[] { 2, 4 }, World.Story.Fragments);
            Assert.Contains("Сейф Нижнего города хранил второй кусок.", World.Story.JournalEntries);
            Assert.True(World.Story.Unread);
        }

        [Fact]
        public void KelpPatchesTheKelpNamedMaterialsOfALoadedDistrict()
        {
            using var boot = Start(false);
            var renderer = World.DistrictRoot("quarter").GetComponentInChildren<MeshRenderer>();
            // The first renderer under the quarter district must keep its Kelp frond material on
            // the kelp shader, with a positive z in KelpB.
            Assert.Equal(OceanKelp.KelpShader, renderer.sharedMaterial.shader);
            Assert.Equal("Kelp frond", renderer.sharedMaterial.name);
            Assert.True(renderer.sharedMaterial.GetVector(OceanKelp.KelpB).z > 0);
        }

        [Fact]
        public void AnIconRastersAndTheChartComposesTheHeldPieces()
        {
            var arrow = OceanIcons.Get("arrow").texture;
            // The centre of the arrow icon must be opaque and its corner transparent.
            Assert.True(arrow.GetPixel(48, 48).a > 0.9f);
            Assert.True(arrow.GetPixel(2, 2).a < 0.01f);
            var none = OceanChart.Compose(new bool[6], null);
            // Only the second flag set; the pixel at the first seed must differ from the same
            // pixel on a chart composed with every flag false.
            var one = OceanChart.Compose(new[] { false, true, false, false, false, false }, null);
            var p = OceanChart.ToPx(OceanChart.Seeds[0].x, OceanChart.Seeds[0].y);
            // Turns ToPx's row into the texture row counted from the bottom, which is how GetPixel
            // addresses it.
            int x = (int)p.x, y = OceanChart.Size - 1 - (int)p.y;
            Assert.NotEqual(none.GetPixel(x, y), one.GetPixel(x, y));
            // A translucent stroke is as dark at its joins as along its segments.
            var c = new OceanCanvas2D(40, 20);
            c.BeginPath(); c.MoveTo(2, 10); c.LineTo(20, 10); c.LineTo(38, 10);
            c.Stroke(new Color(0, 0, 0, 0.5f), 4);
            // Index 10 × 40 + 10 is row 10, column 10, in the middle of the first segment, and +20
            // is the join at column 20; their alphas must match to three decimals.
            Assert.Equal(c.Px[10 * 40 + 10].a, c.Px[10 * 40 + 20].a, 3);
        }

        /// <summary>
        /// Picks the first registered system that is an OceanAudio; First throws if the context has
        /// none.
        /// </summary>
        static OceanAudio Audio => (OceanAudio)World.Context.Systems.First(s => s is OceanAudio);

        [Fact]
        public void EnteringPlayStartsTheUnderwaterBedAndAChestPlaysItsClip()
        {
            using var boot = Start();
            // After 1.5 s in play, the underwater bed plays, the orbit bed is absent and the
            // muffle cutoff is below 2000 Hz.
            Host.Seconds(1.5f);
            Assert.Equal("underwater", Audio.CurrentZone);
            Assert.Contains(Audio.Voices, v => v.Entry.Name == "amb__underwater" && v.Src.isPlaying);
            Assert.DoesNotContain(Audio.Voices, v => v.Entry.Name == "amb__orbit");
            Assert.True(Audio.MuffleHz < 2000f);
            string played = null;
            // Records only the clip played for treasure-open, so other sounds cannot satisfy the
            // check.
            Audio.Played += (ev, clip) => { if (ev == "treasure-open") played = clip; };
            World.TeleportNearTreasure(0);
            Host.Frames(2);
            Host.Key(KeyCode.E);
            Assert.Equal("treasure-open__chest", played);
        }

        [Fact]
        public void MuteStopsTheBedsAndSurvivesARestart()
        {
            using (Start())
            {
                // turbo:on adds a turbo bed so that muting has something to stop; half a second
                // after muting, the master output gain must reach zero.
                Audio.Test("turbo:on");
                Assert.True(Audio.Beds.ContainsKey("turbo"));
                Assert.True(Host.Click("Звук вкл."));
                Assert.True(Audio.Muted);
                Assert.Empty(Audio.Beds);
                Host.Seconds(0.5f);
                Assert.Equal(0f, Audio.Master.OutputGain);
            }
            // No Start here, so the mute flag saved in PlayerPrefs must carry into the fresh boot
            // and show in the label.
            using var boot = new Boot("NativeOcean", 10);
            Assert.True(Audio.Muted);
            Assert.Contains("♪ Звук выкл.", Boot.Screen);
        }

        [Fact]
        public void PhotoModeEntersWithPOrItsActionAndLeavesWithEscape()
        {
            using var boot = Start();
            var photo = World.Context.Photo;
            // Searches inactive children too, and Single demands exactly one button named Action
            // photo.
            var action = World.Context.Hud.LayerFull(OceanHudLayer.Controls).GetComponentsInChildren<OceanButton>(true).Single(b => b.name == "Action photo");
            // P and Escape toggle photo mode, switching the button between Primary and Glass and
            // hiding the HUD layer while the mode is active.
            Host.Key(KeyCode.P);
            Assert.True(photo.Active);
            Assert.True(photo.View.Visible);
            Assert.Equal(OceanButtonStyle.Primary, action.Style);
            Assert.False(World.Context.Hud.LayerFull(OceanHudLayer.Hud).gameObject.activeSelf);
            Host.Key(KeyCode.Escape);
            Assert.False(photo.Active);
            Assert.Equal(OceanButtonStyle.Glass, action.Style);
            Assert.True(World.Context.Hud.LayerFull(OceanHudLayer.Hud).gameObject.activeSelf);
            Host.Seconds(0.3f);
            Assert.True(Host.Click("Фото"));
            Assert.True(photo.Active);
            Host.Key(KeyCode.P);
            Assert.False(photo.Active);
        }

        [Fact]
        public void AShotOfASubjectRecordsNewThenABetterOneRecordsBest()
        {
            using var boot = Start();
            var photo = World.Context.Photo;
            // The photo record's id for the fish-serebryanka creature must be serebryanka.
            var school = World.Context.Fauna.Creatures.First(c => c.o.name == "fish-serebryanka").o;
            World.Teleport(school.position + new Vector3(0, 0, 5));
            Host.Frames(2);
            Host.Key(KeyCode.P);
            // The first shot, from 9 units back, records a new subject with a JPEG; the second,
            // from about 2.2 units, must record a best without being new.
            photo.Aim(school.position, school.position + new Vector3(0, 2, 9), 60);
            Host.Key(KeyCode.Space);
            Assert.Equal("serebryanka", photo.Last.Id);
            Assert.True(photo.Last.IsNew);
            Assert.NotNull(photo.Last.Shot.Jpeg);
            Assert.Contains("НОВОЕ", Boot.Screen);
            Host.Seconds(0.6f);
            photo.Aim(school.position, school.position + new Vector3(0, 0.3f, 2.2f), 60);
            Host.Key(KeyCode.Space);
            Assert.True(photo.Last.IsBest);
            Assert.False(photo.Last.IsNew);
            Assert.True(Host.Click("В бестиарий"));
            Assert.True(World.Context.Bestiary.IsOpen);
        }
    }
}
