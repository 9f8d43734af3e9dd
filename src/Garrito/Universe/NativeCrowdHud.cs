/*
 * Builds an on-screen crowd HUD: a chip button shows or hides a panel whose buttons set the
 * NativeCityCrowd population. Each Update collects unscaled frame times, and once per second it
 * turns them into FPS and a 95th-percentile frame time and refreshes the labels. Compare runs as a
 * coroutine over four population sizes, waits 1 s at each and then samples it for 7 s. It saves a
 * JSON report to the persistent data path, logs it, and then restores the earlier population.
 * Benchmarking, routine and previousCount are shared by Compare, Finish and Cancel, and the
 * lifecycle hooks call Cancel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.UI;

namespace Garrito.Universe
{
    public sealed class NativeCrowdHud : MonoBehaviour
    {
        /// <summary>
        /// Update skips statistics while this is unset, but the buttons, Compare and Finish use it
        /// without a check.
        /// </summary>
        public NativeCityCrowd Crowd;
        GameObject panel;
        Text toggle, stats, result;
        Button measure;
        /// <summary>
        /// Advances by every frame's delta, including zero, and decides when a one-second window
        /// closes; elapsed and frames count only positive deltas.
        /// </summary>
        float interval;
        int frames;
        float elapsed;
        Coroutine routine;
        /// <summary>
        /// Population before a benchmark began, put back by Finish.
        /// </summary>
        int previousCount;
        public bool PanelOpen => panel && panel.activeSelf;
        public bool Benchmarking { get; private set; }
        public float FPS { get; private set; }
        public float P95 { get; private set; }
        public string LastReport { get; private set; }
        /// <summary>
        /// Frame times in milliseconds for the current one-second window, emptied when the window
        /// closes.
        /// </summary>
        readonly List<float> samples = new List<float>();
        readonly List<Row> rows = new List<Row>();

        /// <summary>
        /// Serializable, so JsonUtility writes the public fields of each row and of the report.
        /// </summary>
        [Serializable]
        public class Row { public int population; public float fps; public float p95; public float visible; public float unityMemoryMB; }
        [Serializable]
        public class Report { public string utc, version, device, graphics; public int width, height, targetFrameRate; public Row[] rows; }

        void Start()
        {
            var content = NativeUI.Content(NativeUI.Canvas(transform));

            var chip = NativeUI.Panel(content, new Vector2(24, -112), new Vector2(240, 48), new Vector2(0, 1));
            toggle = NativeUI.Button(chip, "Жители · N", new Vector2(4, -4), new Vector2(232, 40), Toggle).GetComponentInChildren<Text>();

            var rect = NativeUI.Panel(content, new Vector2(24, -168), new Vector2(376, 376), new Vector2(0, 1));
            panel = rect.gameObject;
            NativeUI.Text(rect, "ЖИВОЙ ГОРОД · NPC", new Vector2(16, -12), new Vector2(345, 32), 22);
            // Button i sits at x = 12 + 71·i and is 67 px wide, which leaves a 4 px gap; the local
            // count gives each lambda its own value.
            for (var i = 0; i < NativeCityCrowd.Counts.Length; i++)
            {
                var count = NativeCityCrowd.Counts[i];
                NativeUI.Button(rect, count.ToString(), new Vector2(12 + i * 71, -52), new Vector2(67, 42), () =>
                {
                    // Ignored while benchmarking so a click can't change the population
                    // mid-measurement.
                    if (!Benchmarking) Crowd.SetPopulation(count);
                });
            }
            stats = NativeUI.Text(rect, "Загружаем жителей…", new Vector2(16, -105), new Vector2(345, 100), 16);
            measure = NativeUI.Button(rect, "Сравнить 50 / 100 / 200 / 300", new Vector2(12, -207), new Vector2(352, 42), () =>
            {
                // One button both starts a comparison and stops a running one.
                if (Benchmarking) Cancel();
                else routine = StartCoroutine(Compare());
            });
            result = NativeUI.Text(rect, "Замер в текущем ракурсе: 4 × 8 секунд · B.\nFPS зависит также от города и устройства.\nЭто NPC, не реальные пользователи онлайн.",
                new Vector2(16, -261), new Vector2(345, 100), 15);
            panel.SetActive(false);
        }

        public void Toggle()
        {
            panel.SetActive(!panel.activeSelf);
        }

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.N)) Toggle();
            // B has the same start or stop effect as the measure button, but only while the panel
            // is visible.
            if (PanelOpen && Input.GetKeyDown(KeyCode.B))
            {
                if (Benchmarking) Cancel();
                else routine = StartCoroutine(Compare());
            }
            if (!Crowd) return;
            var dt = Time.unscaledDeltaTime;
            // Zero-length frames are left out of FPS and p95 but still count towards the
            // one-second window.
            if (dt > 0)
            {
                elapsed += dt;
                ++frames;
                samples.Add(dt * 1000);
            }
            interval += dt;
            if (interval < 1) return;
            // The Max guard avoids dividing by zero when every delta in the window was zero.
            FPS = frames / Mathf.Max(.001f, elapsed);
            samples.Sort();
            // With 60 samples the index is floor(57) = 57, the 58th smallest time; Min keeps the
            // index inside the list.
            P95 = samples.Count > 0 ? samples[Mathf.Min(samples.Count - 1, Mathf.FloorToInt(samples.Count * .95f))] : 0;
            samples.Clear();
            frames = 0;
            elapsed = interval = 0;
            toggle.text = $"Жители {Crowd.Population} · {FPS:0} FPS";
            // A crowd error takes priority, then the loading text, then the full statistics.
            stats.text = Crowd.Error ?? (!Crowd.Ready ? "Загружаем жителей…" :
                $"В городе: {Crowd.Population} · видно: {Crowd.Visible}\nДетализация: {Crowd.Near} / {Crowd.Medium} / {Crowd.Far}\n{FPS:0.0} FPS · кадр p95: {P95:0.0} мс\nТолпа: {Crowd.Batches} пакетов · {Crowd.Triangles / 1000f:0} тыс. △");
        }

        IEnumerator Compare()
        {
            // Leaves before any state changes if the crowd isn't ready, so nothing needs undoing.
            if (!Crowd.Ready) yield break;
            Benchmarking = true;
            previousCount = Crowd.Population;
            rows.Clear();
            measure.GetComponentInChildren<Text>().text = "Остановить замер";
            foreach (var count in new[] { 50, 100, 200, 300 })
            {
                Crowd.SetPopulation(count, false);
                result.text = $"{count} NPC · подготовка…";
                // One real-time second to settle before sampling; with the 7 s loop each step
                // takes 8 s, matching the "4 × 8" hint.
                yield return new WaitForSecondsRealtime(1);
                float time = 0; int measured = 0; float visible = 0;
                var times = new List<float>();
                // time can pass 7 slightly on the last frame, and fps divides by that actual
                // total: 420 frames over 7.01 s gives about 59.9.
                while (time < 7)
                {
                    // Yields first so the delta read is for the frame that just finished.
                    yield return null;
                    var dt = Time.unscaledDeltaTime;
                    time += dt;
                    ++measured;
                    visible += Crowd.Visible;
                    times.Add(dt * 1000);
                    result.text = $"{count} NPC · замер {Mathf.Min(7, time):0}/7 с\nКамера зафиксирована для сравнения";
                }
                times.Sort();
                rows.Add(new Row
                {
                    population = count, fps = measured / time,
                    p95 = times[Mathf.Min(times.Count - 1, Mathf.FloorToInt(times.Count * .95f))],
                    visible = visible / measured,
                    unityMemoryMB = Profiler.GetTotalAllocatedMemoryLong() / 1048576f,
                });
            }
            // The "O" format writes a round-trip ISO 8601 timestamp.
            var report = new Report { utc = DateTime.UtcNow.ToString("O"), version = Application.version,
                device = SystemInfo.deviceModel, graphics = SystemInfo.graphicsDeviceName,
                width = Screen.width, height = Screen.height, targetFrameRate = Application.targetFrameRate,
                rows = rows.ToArray() };
            LastReport = JsonUtility.ToJson(report, true);
            // Same file name every run, so each report replaces the previous one.
            File.WriteAllText(Path.Combine(Application.persistentDataPath, "crowd-benchmark.json"), LastReport);
            Debug.Log("CROWD_BENCHMARK " + LastReport);
            var text = "NPC     видно     FPS     p95 мс\n";
            foreach (var row in rows) text += $"{row.population}       {row.visible:0}        {row.fps:0.0}       {row.p95:0.0}\n";
            result.text = text;
            Finish();
        }

        void Finish()
        {
            // Shared by normal completion and Cancel; it restores the population and clears the
            // running state.
            Crowd.SetPopulation(previousCount, false);
            Benchmarking = false;
            routine = null;
            // Unity's null check skips the label when the button has already been destroyed during
            // teardown.
            if (measure) measure.GetComponentInChildren<Text>().text = "Сравнить 50 / 100 / 200 / 300";
        }

        public void Cancel()
        {
            // Does nothing unless a benchmark runs, so the lifecycle hooks can call it
            // unconditionally.
            if (!Benchmarking) return;
            // Stopping the coroutine first stops it from resuming and writing a partial report
            // after Finish.
            if (routine != null) StopCoroutine(routine);
            Finish();
            result.text = "Замер остановлен. Можно запустить снова.";
        }

        // A measurement must not continue running after the player leaves the app.
        void OnApplicationFocus(bool value) { if (!value) Cancel(); }
        /// <summary>
        /// Pausing, like losing focus or being disabled, also stops a running measurement.
        /// </summary>
        void OnApplicationPause(bool value) { if (value) Cancel(); }
        void OnDisable() { Cancel(); }
    }
}
