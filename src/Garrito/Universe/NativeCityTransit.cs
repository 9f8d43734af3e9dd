/*
 * Runs the city's ring bus, the spaceport and its warp. NativeCityBus.GoToStop is a coroutine that
 * carries the visitor with the bus, disabling the CharacterController on the way, then respawns
 * them at the stop. NativeCitySpaceport moves the visitor to a terminal and opens a panel whose
 * warp button starts NativeWarpTransit's 3 s countdown. When the countdown ends,
 * NativeCityWarpArrival sets a static ticket and navigation goes to "Universe". The ticket lets
 * TryArrive put the visitor at terminal A when the city loads again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Garrito.Universe {
// Bus 01, the ring line: it stops at the square and at each place of the city in turn round the centre. The visitor
// rides aboard (the walk stops) and steps out at the stop.
public sealed class NativeCityBus : MonoBehaviour {
    /// <summary>
    /// The bus speed in metres per second.
    /// </summary>
    const float Speed = 40f;
    readonly List<NativePlace> stops = new List<NativePlace>();
    Transform bus;
    /// <summary>
    /// Index of the stop the bus last reached.
    /// </summary>
    int stop;
    public NativeCity City { get; set; }
    public bool Onboard { get; private set; }

    public IEnumerator Load() {
        // Stop 0 is always the square.
        stops.Add(new NativePlace { id = "square", title = "Площадь", entry = new Vector3(0f, .3f, 27f) });
        // The summit and every "coast-" place are left off the ring.
        var ring = Array.FindAll(City.Catalog.city, p => p.id != "garrito-summit" && !p.id.StartsWith("coast-"));
        // Sorts by bearing around the centre (Atan2 of x over z, from -π to π), so the stops run
        // in order round the ring.
        Array.Sort(ring, (a, b) => Mathf.Atan2(a.entry.x, a.entry.z).CompareTo(Mathf.Atan2(b.entry.x, b.entry.z)));
        stops.AddRange(ring);
        var vehicle = GameObject.CreatePrimitive(PrimitiveType.Cube); vehicle.name = "Bus 01";
        Destroy(vehicle.GetComponent<Collider>());
        bus = vehicle.transform; bus.SetParent(transform, false); bus.localScale = new Vector3(2.6f, 3.2f, 11f);
        // The bus waits 4 m beside the square.
        bus.position = stops[0].entry + new Vector3(4f, 1.3f, 0f);
        yield return null;
    }

    // Rides to a stop (-1: the next one round the ring).
    public IEnumerator GoToStop(int target) {
        // Does nothing while already aboard or before the city is ready.
        if(Onboard || !City.Ready) yield break;
        // -1 wraps to the next stop: with 6 stops, after stop 5 comes stop 0. Other targets are
        // clamped to the valid range.
        target = target < 0 ? (stop + 1) % stops.Count : Mathf.Clamp(target, 0, stops.Count - 1);
        City.ClosePlaces(); Onboard = true;
        // The controller is switched off so it doesn't fight the scripted position.
        var visitor = City.Visitor; var body = visitor.GetComponent<CharacterController>(); body.enabled = false;
        Vector3 from = visitor.transform.position, to = stops[target].entry;
        // For example, 200 m takes 5 s, and 20 m is raised to the 2 s minimum.
        float seconds = Mathf.Clamp(Vector3.Distance(from, to) / Speed, 2f, 12f);
        // The tiny forward offset keeps LookRotation off a zero vector when both points share x
        // and z.
        bus.rotation = Quaternion.LookRotation(new Vector3(to.x - from.x, 0f, to.z - from.z) + Vector3.forward * 1e-4f);
        for(float t = 0; t < seconds; t += Time.deltaTime) {
            // CancelForNavigation clears Onboard, ending the ride without changing the stop or the
            // spawn point.
            if(!Onboard) yield break;
            var at = Vector3.Lerp(from, to, Mathf.SmoothStep(0f, 1f, t / seconds));
            bus.position = at + Vector3.up * 1.3f; visitor.transform.position = at + Vector3.up * .4f;
            yield return null;
        }
        if(!Onboard) yield break;
        Onboard = false; stop = target; body.enabled = true;
        visitor.SpawnPoint = to; visitor.ResetVisitor();
        // Arriving at any stop other than the square opens a visit to that place.
        if(stops[target].id != "square") yield return City.Visit(stops[target]);
    }

    public void CancelForNavigation() {
        if(!Onboard) return;
        Onboard = false; City.Visitor.GetComponent<CharacterController>().enabled = true;
    }
}

// The Nova Meridian spaceport beyond the old quarter: terminals A, B and C, and the warp to the universe.
// F5 or "Космопорт" brings the visitor to a terminal and opens the spaceport's panel.
public sealed class NativeCitySpaceport : MonoBehaviour {
    /// <summary>
    /// Terminal puts A, B and C at x = -120, -40 and 40, all at z = -392.
    /// </summary>
    static readonly string[] Terminals = { "A", "B", "C" };
    GameObject panel;
    Text title;
    public NativeCity City { get; set; }
    public NativeWarpTransit WarpTransit { get; private set; }
    public bool Ready { get; private set; }
    public Bounds CityBounds { get; private set; }
    public bool Onboard => WarpTransit && WarpTransit.Active;
    public bool PanelOpen => panel && panel.activeSelf;

    static Vector3 Terminal(string name) => new Vector3(-120f + Array.IndexOf(Terminals, name) * 80f, .3f, -392f);

    public IEnumerator Load() {
        yield return null;
        var apron = GameObject.CreatePrimitive(PrimitiveType.Cube); apron.name = "Spaceport apron";
        apron.transform.SetParent(transform, false);
        apron.transform.position = new Vector3(-40f, -.25f, -420f); apron.transform.localScale = new Vector3(260f, .5f, 170f);
        foreach(var name in Terminals) {
            var hall = GameObject.CreatePrimitive(PrimitiveType.Cube); hall.name = "Terminal " + name;
            // Only the halls lose their colliders; the apron keeps its own.
            Destroy(hall.GetComponent<Collider>());
            hall.transform.SetParent(transform, false); hall.transform.position = Terminal(name) + new Vector3(0f, 6f, -20f); hall.transform.localScale = new Vector3(50f, 12f, 20f);
        }
        // CityBounds is the apron's renderer bounds.
        CityBounds = apron.GetComponent<Renderer>().bounds;
        WarpTransit = new GameObject("Warp transit").AddComponent<NativeWarpTransit>(); WarpTransit.transform.SetParent(transform, false);
        var canvas = NativeUI.Canvas(transform);
        var rect = NativeUI.Panel(canvas.transform, Vector2.zero, new Vector2(420f, 222f), new Vector2(.5f, .5f)); panel = rect.gameObject;
        title = NativeUI.Text(rect, "", new Vector2(18, -14), new Vector2(390, 30), 22);
        // The name is copied each iteration so each button's closure keeps its own terminal.
        for(int i = 0; i < Terminals.Length; i++) { string name = Terminals[i]; NativeUI.Button(rect, "Терминал " + name, new Vector2(18 + i * 130, -56), new Vector2(124, 44), () => Go(name)); }
        NativeUI.Button(rect, "Варп · во вселенную", new Vector2(18, -108), new Vector2(384, 44), Depart);
        NativeUI.Button(rect, "Закрыть · Esc", new Vector2(18, -160), new Vector2(384, 44), () => panel.SetActive(false));
        panel.SetActive(false);
        Ready = true;
    }

    // Brings the visitor to a terminal's gate and opens the spaceport's panel.
    public void Go(string terminal) {
        // Rejects unknown terminal names, a warp in progress and the overview.
        if(!Ready || Onboard || Array.IndexOf(Terminals, terminal) < 0 || City.OverviewActive) return;
        City.ClosePlaces();
        City.Visitor.SpawnPoint = Terminal(terminal); City.Visitor.SpawnYaw = 0f; City.Visitor.ResetVisitor();
        title.text = "КОСМОПОРТ NOVA · ТЕРМИНАЛ " + terminal;
        panel.SetActive(true);
    }

    void Depart() {
        if(Onboard || NativeNavigation.Busy) return;
        // When the countdown ends, the callback issues the return ticket, then navigates to the
        // universe.
        WarpTransit.Launch(() => { NativeCityWarpArrival.Depart(); NativeNavigation.Go("Universe"); });
    }

    public void Cancel() {
        // Stopping the warp skips the callback, so no ticket is issued.
        if(WarpTransit) WarpTransit.Stop();
        if(panel) panel.SetActive(false);
    }

    void Update() {
        if(PanelOpen && !Onboard && Input.GetKeyDown(KeyCode.Escape)) panel.SetActive(false);
        // The countdown rounds up: 2.3 s left shows as 3.
        if(Onboard) title.text = "Варп-переход · " + Mathf.CeilToInt(WarpTransit.Remaining) + " с";
    }
}

// The spaceport's warp: a short countdown aboard, then the jump.
public sealed class NativeWarpTransit : MonoBehaviour {
    Action arrive;
    public bool Active { get; private set; }
    public float Remaining { get; private set; }
    /// <summary>
    /// Sets a 3 s countdown and replaces any earlier callback.
    /// </summary>
    public void Launch(Action jump) { arrive = jump; Remaining = 3f; Active = true; }
    public void Stop() { Active = false; }
    void Update() {
        if(!Active) return;
        Remaining -= Time.deltaTime;
        if(Remaining > 0) return;
        // Active is cleared before the callback, so the jump runs once.
        Active = false; arrive();
    }
}

// A warp from the spaceport leaves a return ticket: the next time the city loads, the traveller steps out at terminal A.
public static class NativeCityWarpArrival {
    static bool ticket;
    public static void Depart() { ticket = true; }
    public static bool TryArrive(NativeCity city) {
        // The ticket is kept while the spaceport isn't ready, so a later call can still use it.
        if(!ticket || !city.Spaceport || !city.Spaceport.Ready) return false;
        ticket = false; city.Spaceport.Go("A");
        return true;
    }
}
}
