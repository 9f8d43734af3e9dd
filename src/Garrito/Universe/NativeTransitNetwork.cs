/*
 * Draws each catalog route whose two planets exist as a LineRenderer sampling a quadratic Bézier
 * curve. Build keeps route–line pairs so the Show methods can switch lines on by route id or by
 * planet. RoutePath returns the same curve that Build samples.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Garrito.Universe {
// The transit lines between Meridian's planets: hyperloops run straight, bridges and shuttles arc, flights climb high.
public sealed class NativeTransitNetwork : MonoBehaviour {
    public sealed class RouteCurve {
        readonly Vector3 from, to, control;
        /// <summary>
        /// The control point sits lift above the midpoint, and a quadratic curve rises half that
        /// high: lift 35 raises the middle of the route by 17.5.
        /// </summary>
        public RouteCurve(Vector3 from, Vector3 to, float lift) { this.from = from; this.to = to; control = (from + to) * .5f + Vector3.up * lift; }
        public Vector3 Point(float t) { float u = 1f - t; return u * u * from + 2f * u * t * control + t * t * to; }
    }

    readonly List<(NativeRoute route, GameObject line)> lines = new List<(NativeRoute, GameObject)>();

    public static RouteCurve RoutePath(NativeRoute route, NativePlanet from, NativePlanet to) {
        float length = Vector3.Distance(from.position, to.position);
        // Lift grows with distance. Over 100 units a flight gets 35, a bridge 8, a hyperloop 0 and
        // any other kind 18.
        float lift = route.kind == "hyperloop" ? 0f : route.kind == "flight" ? length * .35f : route.kind == "bridge" ? length * .08f : length * .18f;
        return new RouteCurve(from.position, to.position, lift);
    }

    public static NativeTransitNetwork Build(Transform parent, NativeCatalog catalog, Material baseMaterial, bool mobile) {
        var network = parent.gameObject.AddComponent<NativeTransitNetwork>();
        // A line of samples segments needs samples + 1 points: 17 on mobile and 33 otherwise.
        int samples = mobile ? 16 : 32;
        foreach(var route in catalog.routes) {
            var from = Array.Find(catalog.planets, p => p.id == route.from);
            var to = Array.Find(catalog.planets, p => p.id == route.to);
            // A route that names an unknown planet draws nothing and is not kept in lines.
            if(from == null || to == null) continue;
            var curve = RoutePath(route, from, to);
            var line = new GameObject("Route · " + route.id).AddComponent<LineRenderer>();
            line.transform.SetParent(parent, false);
            line.sharedMaterial = baseMaterial; line.widthMultiplier = route.kind == "hyperloop" ? .35f : .18f;
            line.positionCount = samples + 1;
            for(int i = 0; i <= samples; i++) line.SetPosition(i, curve.Point(i / (float)samples));
            network.lines.Add((route, line.gameObject));
        }
        return network;
    }

    public void ShowAll() { foreach(var (_, line) in lines) line.SetActive(true); }
    /// <summary>
    /// Only the line with this id stays shown; all others are hidden.
    /// </summary>
    public void ShowRoute(string routeId) { foreach(var (route, line) in lines) line.SetActive(route.id == routeId); }
    /// <summary>
    /// A line is shown when the planet is at either end of its route.
    /// </summary>
    public void ShowConnections(string planetId) { foreach(var (route, line) in lines) line.SetActive(route.from == planetId || route.to == planetId); }
}
}
