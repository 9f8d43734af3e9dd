// Stand-in for Unity's player host: what the start (play/) and the tests call to boot the engine
// stand-in, load a scene from the scene table, run frames and turn commands into input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityEngine.StandIn
{
    public static class Host
    {
        // Clears every object and static of the stand-in, registers the scene table and runs the
        // [RuntimeInitializeOnLoadMethod] steps that come before the first scene, in Unity's order.
        public static void Boot(IEnumerable<(string name, Type root)> scenes)
        {
            Engine.Reset(); Time.Reset(); Input.Reset(); SceneManager.Reset(); Resources.Reset(); PlayerPrefs.Reset();
            GUI.pendingClick = null; EventSystem.current = null;
            foreach (var s in scenes) SceneManager.Register(s.name, s.root);
            Engine.RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded, RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
        }

        public static void Start(string scene)
        {
            if (SceneManager.IndexOf(scene) < 0) SceneManager.LoadSceneAsync(scene);
            else SceneManager.Load(scene);
            Engine.RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        public static void Frames(int n) { for (int i = 0; i < n; i++) Engine.Frame(); }
        public static void Seconds(float s) => Frames(Mathf.Max(1, Mathf.RoundToInt(s / Time.Step)));

        public static void Key(KeyCode key, int frames = 1) => Key(new[] { key }, frames);
        public static void Key(KeyCode[] keys, int frames) { foreach (var k in keys) Input.PressKey(k, frames); Frames(frames); }

        public static void Pointer(float x, float y) { Input.MoveMouse(new Vector2(x, y)); Frames(1); }

        // A click (press, then release a frame later), or only "down" or "up" for a drag.
        public static void Mouse(int button, string only = null)
        {
            if (only != "up") { Input.SetMouseButton(button, true); Frames(1); }
            if (only != "down") { Input.SetMouseButton(button, false); Frames(1); }
        }

        // One finger: a tap at a point, or a drag to a second point over ten frames.
        public static void Touch(Vector2 from, Vector2? to = null)
        {
            Vector2 at = from, end = to ?? from;
            Input.SetTouches(new[] { new Touch { fingerId = 0, position = at, phase = TouchPhase.Began } }); Frames(1);
            for (int i = 1; to != null && i <= 10; i++)
            {
                var next = Vector2.Lerp(from, end, i / 10f);
                Input.SetTouches(new[] { new Touch { fingerId = 0, position = next, deltaPosition = next - at, phase = TouchPhase.Moved } }); at = next; Frames(1);
            }
            Input.SetTouches(new[] { new Touch { fingerId = 0, position = end, phase = TouchPhase.Ended } }); Frames(1);
            Input.SetTouches(new Touch[0]);
        }

        public static void Scroll(float y) { Input.Scroll(new Vector2(0, y)); Frames(1); }

        static string Label(Component c) => string.Join(" ", c.GetComponentsInChildren<Text>().Select(t => t.text).Where(t => !string.IsNullOrEmpty(t)));

        // Presses the active, interactable button whose label holds the text (an exact label first),
        // else the IMGUI button of that label on the next OnGUI pass. False when neither exists.
        public static bool Click(string text)
        {
            var buttons = Engine.Find<Button>(false).Where(b => b.isActiveAndEnabled && b.IsInteractable()).ToList();
            var button = buttons.FirstOrDefault(b => b.GetComponentsInChildren<Text>().Any(t => t.text == text)) ?? buttons.FirstOrDefault(b => Label(b).Contains(text));
            if (button)
            {
                if (EventSystem.current) EventSystem.current.SetSelectedGameObject(button.gameObject);
                button.OnPointerClick(new PointerEventData { position = Input.mousePosition });
                Frames(1);
                return true;
            }
            bool drawn = GUI.LastFrame.Any(l => l.StartsWith("[") && l.Contains(text));
            GUI.pendingClick = text; Frames(1);
            bool clicked = GUI.pendingClick == null; GUI.pendingClick = null;
            return drawn && clicked;
        }

        // Types into the selected input field, else the first active one, then submits it.
        public static bool Type(string text)
        {
            var selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            var field = selected && selected.activeInHierarchy ? selected.GetComponent<InputField>() : null;
            if (!field) field = Engine.Find<InputField>(false).FirstOrDefault(f => f.isActiveAndEnabled && f.IsInteractable());
            if (!field) return false;
            field.text = text;
            field.onEndEdit.Invoke(field.text);
            field.onSubmit.Invoke(field.text);
            Frames(1);
            return true;
        }

        // Active, not faded out, and not scrolled out of a clipping rect.
        static bool Visible(Graphic g)
        {
            if (!g.isActiveAndEnabled) return false;
            var area = g.rectTransform.CanvasRect();
            for (var t = g.transform; t != null; t = t.parent)
            {
                var group = t.gameObject.GetComponent<CanvasGroup>(); if (group && group.enabled && group.alpha <= 0f) return false;
                if (t.gameObject.GetComponent<RectMask2D>() && !((RectTransform)t).CanvasRect().Overlaps(area)) return false;
            }
            return true;
        }

        // The active scene, then every visible text, one a line.
        public static List<string> ScreenLines()
        {
            var lines = new List<string> { "scene: " + SceneManager.GetActiveScene().name };
            foreach (var t in Engine.Find<Text>(false)) if (Visible(t) && !string.IsNullOrWhiteSpace(t.text)) lines.Add(t.text.Replace("\n", " / "));
            lines.AddRange(GUI.LastFrame);
            return lines;
        }

        // The main camera's position and heading (degrees clockwise from +z).
        public static string Where()
        {
            var cam = Camera.main;
            if (!cam) return "scene: " + ActiveScene + " · no main camera";
            var f = cam.transform.forward; float heading = (Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg + 360f) % 360f;
            return $"scene: {ActiveScene} · camera {cam.transform.position} · heading {heading:F0}°";
        }

        public static string ActiveScene => SceneManager.GetActiveScene().name;
    }
}
