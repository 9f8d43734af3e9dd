using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Braleno.Meridian;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace Braleno.Trip
{
    public sealed class BralenoTripReturn : MonoBehaviour
    {
        public const float Radius = 3000f;
        public const string GateId = "gate-crossroads";
        public bool NearGate => GateDistance <= Radius;
        public float GateDistance { get; private set; } = float.MaxValue;
        public FlightShip ship;
        public FlightHud hud;
        public FlightBody gate;
        public RectTransform HelpButton { get; private set; }
        public static bool LabKeys => !BralenoTrip.InUniverse;
        public static int Requests;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (!BralenoTrip.InBuild(BralenoTrip.Hyperloop)) return;
            SceneManager.sceneLoaded -= OnLoaded;
            SceneManager.sceneLoaded += OnLoaded;
            OnLoaded(SceneManager.GetActiveScene(),
                     LoadSceneMode.Single);
        }
        private static void OnLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != BralenoTrip.Flight) return;
            if (FindAnyObjectByType<BralenoTripReturn>()) return;
            var go = new GameObject("Trip Return (G)");
            SceneManager.MoveGameObjectToScene(go, scene);
            go.AddComponent<BralenoTripReturn>();
        }
        private Vector3 gateOffset;
        private Text prompt;
        private bool universeGlue;
        private IEnumerator Start()
        {
            float deadline = Time.realtimeSinceStartup + 30f;
            while ((!ship || !hud || !gate) && Time.realtimeSinceStartup < deadline)
            {
                ship = ship ? ship : FindAnyObjectByType<FlightShip>();
                hud = hud ? hud : FindAnyObjectByType<FlightHud>();
                gate = gate ? gate : FlightBody.Find(GateId);
                yield return null;
            }
            if (gate)
            {
                var renderers = gate.GetComponentsInChildren<Renderer>();
                if (renderers.Length > 0)
                {
                    var b = renderers[0].bounds;
                    foreach (var r in renderers) b.Encapsulate(r.bounds);
                    gateOffset = b.center - gate.transform.position;
                }
            }
            yield return null;
            universeGlue = GameObject.Find(BralenoMeridian.ReturnName);
            BuildUi();
        }
        private void BuildUi()
        {
            var go = new GameObject("Trip Return UI", typeof(Canvas), typeof(CanvasScaler));
            go.transform.SetParent(transform, false);
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 41;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            var bottom = new Vector2(0.5f, 0f);
            prompt = FlightUi.Label(go.transform, "Trip Prompt", 26, TextAnchor.LowerCenter,
                                    new Color(1f, 0.84f, 0.55f, 1f),
                                    bottom, bottom, new Vector2(0f, universeGlue ? 190 : 150),
                                    new Vector2(1200f, 40f), FontStyle.Bold);
            prompt.font = FlightUi.Font;
            prompt.text = "";
            if (!LabKeys || universeGlue) return;
            Transform host = null;
            foreach (var rt in FindObjectsByType<RectTransform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (rt.name == "Help" && rt.Find("Help Title")) { host = rt; break; }
            if (!host) return;
            var anchor = new Vector2(0.5f, 1f);
            var btn = FlightUi.Panel(host, "Trip Return", anchor, anchor,
                                     new Vector2(0f, -858f), new Vector2(760f, 44f),
                                     new Color(1f, 0.72f, 0.36f, 0.16f));
            HelpButton = btn.rectTransform;
            var label = FlightUi.Label(btn.transform, "Label", 24, TextAnchor.MiddleCenter,
                                       new Color(1f, 0.86f, 0.60f, 1f),
                                       new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                                       Vector2.zero, new Vector2(760f, 44f), FontStyle.Bold);
            label.font = FlightUi.Font;
            label.text = "G  ·  Гиперлуп в Меридиан  <size=18><color=#c9b28f>(через Врата Эридана · клик)</color></size>";
        }
        private float farToast = -10f;
        private void Update()
        {
            if (ship && gate)
                GateDistance = Vector3.Distance(ship.transform.position,
                                                gate.transform.position + gateOffset);
            bool helpOpen = hud && hud.helpOpen;
            if (prompt)
            {
                string key = LabKeys && !universeGlue ? "G / J" : "G";
                if (helpOpen)
                    prompt.text = "";
                else if (NearGate)
                    prompt.text = universeGlue
                        ? $"G — гиперлуп «Странника» через Врата Эридана"
                        : $"Врата Эридана рядом  ·  {key} — гиперлуп в Меридиан";
                else if (Time.unscaledTime - farToast < 3f)
                    prompt.text = $"До Врат Эридана {GateDistance / 1000f:0.0} км  ·  гиперлуп открывается в 3 км от Врат";
                else
                    prompt.text = "";
            }
            bool press = Input.GetKeyDown(KeyCode.G)
                         || (LabKeys && !universeGlue && Input.GetKeyDown(KeyCode.J));
            if (press)
            {
                if (NearGate || helpOpen) Request(); else farToast = Time.unscaledTime;
            }
            if (helpOpen && HelpButton && Input.GetMouseButtonDown(0)
                && RectTransformUtility.RectangleContainsScreenPoint(HelpButton, Input.mousePosition, null))
                Request();
        }
        public bool Request()
        {
            Requests++;
            bool ok = BralenoTrip.Return(out string why);
            if (!ok) Debug.Log("BRALENO_TRIP_RETURN_REFUSED " + why);
            return ok;
        }
    }
    public static class BralenoTripWeb
    {
        public static TripRequest Parsed { get; private set; }
        public static string RejectReason { get; private set; }
        public static int Navigations;
        public static string LastNavigation;
        public static bool NavigateDisabled;
#if UNITY_WEBGL && !UNITY_EDITOR
        [DllImport("__Internal")]
        private static extern void BralenoNavigateTop(string url);
#else
        private static void BralenoNavigateTop(string url) { }
#endif
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            string url = null;
            if (Application.platform == RuntimePlatform.WebGLPlayer)
                url = Application.absoluteURL;
            else
            {
                var args = Environment.GetCommandLineArgs();
                int i = Array.IndexOf(args, "-bralenoTripUrl");
                if (i >= 0 && i + 1 < args.Length) url = args[i + 1];
            }
            if (string.IsNullOrEmpty(url) || url.IndexOf("trip=", StringComparison.Ordinal) < 0) return;
            var r = Parse(url, out string why);
            if (r == null)
            {
                RejectReason = why;
                Debug.LogWarning("BRALENO_TRIP_WEB_REJECT " + why);
                return;
            }
            Parsed = r;
            bool began = BralenoTrip.Begin(r, out var note);
            Debug.Log("BRALENO_TRIP_WEB " + (began ? "begin" : "reject " + note) + " " + r);
        }
        public static TripRequest Parse(string url, out string why)
        {
            why = null;
            var q = Query(url);
            q.TryGetValue("trip", out string tripId);
            q.TryGetValue("from", out string origin);
            q.TryGetValue("return", out string returnUrl);
            origin = string.IsNullOrEmpty(origin) ? "web" : origin;
            var r = new TripRequest
            {
                tripId = tripId,
                origin = origin,
                destination = "braleno",
                shipId = "nomad",
            };
            if (!string.IsNullOrEmpty(returnUrl))
            {
                if (!BralenoTrip.WebPathAllowed(returnUrl)) { why = "return not whitelisted"; return null; }
                r.returnUrl = returnUrl;
            }
            r.returnMode = BralenoTrip.InBuild(BralenoTrip.Hub)
                ? "hub" : "lab";
            if (string.IsNullOrEmpty(tripId)) { why = "no trip id"; return null; }
            string v = BralenoTrip.Validate(r);
            if (v != null) { why = v; return null; }
            return r;
        }
        private static Dictionary<string, string> Query(string url)
        {
            var d = new Dictionary<string, string>();
            int q = url.IndexOf('?');
            if (q < 0) return d;
            string query = url.Substring(q + 1);
            int hash = query.IndexOf('#');
            if (hash >= 0) query = query.Substring(0, hash);
            foreach (var part in query.Split('&'))
            {
                if (part.Length == 0 || part.Length > 200) continue;
                var kv = part.Split(new[] { '=' }, 2);
                string k, v;
                try
                {
                    k = Uri.UnescapeDataString(kv[0]);
                    v = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
                }
                // One lying percent-escape is a lost query parameter, not a lost page.
                catch (UriFormatException) { continue; }
                if (!d.ContainsKey(k)) d[k] = v;
            }
            return d;
        }
        public static bool WantsWebReturn(TripInfo t)
            => t != null && !string.IsNullOrEmpty(t.request.returnUrl)
               && t.leg == TripLeg.Arrived
               && (Application.platform == RuntimePlatform.WebGLPlayer || NavigateDisabled);
        public static void NavigateBack(TripInfo t)
        {
            if (t == null || !BralenoTrip.WebPathAllowed(t.request.returnUrl)) return;
            string sep = t.request.returnUrl.IndexOf('?') >= 0 ? "&" : "?";
            string url = $"{t.request.returnUrl}{sep}trip={Uri.EscapeDataString(t.request.tripId)}&arrived=meridian";
            Navigations++;
            LastNavigation = url;
            Debug.Log("BRALENO_TRIP_WEB_RETURN " + url);
            if (!NavigateDisabled) BralenoNavigateTop(url);
        }
    }
    public enum TripLeg
    {
        None,
        Outbound,
        InBraleno,
        Returning,
        Arrived
    }
}
namespace Braleno.Trip
{
    public sealed class NomadPassenger : MonoBehaviour
    {
        public const string Boarding = "boarding", PassengerEye = "passenger-eye";
        public const string Exit = "exit", LandingContact = "landing-contact";
        public BralenoShipAnimator anim;
        public Transform boarding;
        public Transform passengerEye;
        public Transform exit;
        public int dataVersion;
        public Vector3 sizeMeters;
        public float groundY;
        public string buildHash;
        public List<Transform> landingContacts = new List<Transform>();
        private void Awake()
        {
            if (!anim) anim = GetComponent<BralenoShipAnimator>();
            SetWarp(0f, 0f, 0.6f);
        }
        public void SetWarp(float open01, float boost = 0.6f, float thrust = 0.6f)
        {
            if (!anim) return;
            anim.forceOpen = Mathf.Clamp01(open01);
            anim.forceBoost = boost;
            anim.forceThrust = thrust;
        }
        public float WarpOpen => anim ? anim.Open01 : 0f;
        public Vector3 CenterWorld()
        {
            var renderers = GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return transform.position;
            var b = renderers[0].bounds;
            foreach (var r in renderers) b.Encapsulate(r.bounds);
            return b.center;
        }
    }
}
