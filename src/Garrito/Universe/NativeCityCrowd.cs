/*
 * Spawns capsule residents that walk between random points around the square. It also adds a HUD
 * component that reads this crowd's figures. Each frame every walker takes a step, and the walkers
 * inside the view camera's frustum are sorted into three depth bands. The band counts then give
 * the estimated batches and triangles. The population count is stored in PlayerPrefs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Garrito.Universe {
// The city's residents: NPCs strolling round the square. Each frame they are counted as the view camera sees them,
// by level of detail, with the draw batches and triangles that takes. The chosen population is kept between visits.
public sealed class NativeCityCrowd : MonoBehaviour {
    public static int[] Counts = { 0, 50, 100, 200, 300 };
    const string Saved = "city-crowd-population";
    /// <summary>
    /// The most instances one batch holds, so each band costs the ceiling of its count divided by
    /// 511.
    /// </summary>
    const int BatchSize = 511;
    /// <summary>
    /// Triangles per resident for the near, medium and far bands.
    /// </summary>
    static readonly int[] LodTriangles = { 1800, 520, 96 };
    static readonly Vector3 Square = new Vector3(0f, 0f, 40f);
    const float Spread = 95f;
    sealed class Walker { public Transform body; public Vector3 target; public float speed; }
    readonly List<Walker> walkers = new List<Walker>();
    readonly int[] seen = new int[3];
    /// <summary>
    /// A fixed seed, so spawn points and speeds repeat from one run to the next.
    /// </summary>
    readonly System.Random random = new System.Random(11);
    Transform root;
    NativeCrowdHud hud;
    public NativeCity City { get; set; }
    public bool PanelOpen => hud && hud.PanelOpen;
    public bool Benchmarking => hud && hud.Benchmarking;
    public int Population => walkers.Count;
    public string Error { get; private set; }
    public bool Ready { get; private set; }
    public int Visible { get; private set; }
    public int Near { get; private set; }
    public int Medium { get; private set; }
    public int Far { get; private set; }
    public int Batches { get; private set; }
    public long Triangles { get; private set; }

    void Start() {
        root = new GameObject("City crowd").transform; root.SetParent(transform, false);
        hud = gameObject.AddComponent<NativeCrowdHud>(); hud.Crowd = this;
        // Restores the saved count, default 50, without writing it back.
        SetPopulation(PlayerPrefs.GetInt(Saved, 50), false);
        Ready = true;
    }

    /// <summary>
    /// A random point in a 190 m square centred at (0, 0, 40).
    /// </summary>
    Vector3 Somewhere() => Square + new Vector3((float)(random.NextDouble() * 2 - 1) * Spread, 0f, (float)(random.NextDouble() * 2 - 1) * Spread);

    // Adds or removes residents; remember keeps the choice for the next visit.
    public void SetPopulation(int count, bool remember = true) {
        // A negative count becomes 0. Extra residents are removed from the end of the list.
        count = Mathf.Max(0, count);
        while(walkers.Count > count) { Destroy(walkers[walkers.Count - 1].body.gameObject); walkers.RemoveAt(walkers.Count - 1); }
        while(walkers.Count < count) {
            var npc = GameObject.CreatePrimitive(PrimitiveType.Capsule); npc.name = "Resident";
            Destroy(npc.GetComponent<Collider>());
            // Raised 1 m so the 2 m capsule stands on the ground.
            npc.transform.SetParent(root, false); npc.transform.position = Somewhere() + Vector3.up;
            // Each resident walks at 1.1 to 1.7 m/s.
            walkers.Add(new Walker { body = npc.transform, target = Somewhere(), speed = 1.1f + (float)random.NextDouble() * .6f });
        }
        if(remember) { PlayerPrefs.SetInt(Saved, count); PlayerPrefs.Save(); }
    }

    void Update() {
        // Uses the visitor's view camera, falling back to Camera.main.
        var view = City && City.Visitor && City.Visitor.View ? City.Visitor.View : Camera.main;
        Error = view ? null : "Нет камеры города: жителей не видно";
        System.Array.Clear(seen, 0, seen.Length);
        foreach(var walker in walkers) {
            // The target is lifted 1 m to match the capsule's centre height.
            var position = walker.body.position; var way = walker.target + Vector3.up - position;
            // Within 0.5 m of its target, a walker picks a new target and doesn't move that frame.
            if(way.magnitude < .5f) walker.target = Somewhere();
            else { position += way.normalized * Mathf.Min(way.magnitude, walker.speed * Time.deltaTime); walker.body.SetPositionAndRotation(position, Quaternion.LookRotation(new Vector3(way.x, 0f, way.z))); }
            if(!view) continue;
            var screen = view.WorldToScreenPoint(position);
            // Skips residents behind the near plane, past the far plane or outside the screen
            // rectangle.
            if(screen.z <= view.nearClipPlane || screen.z > view.farClipPlane || screen.x < 0 || screen.x > Screen.width || screen.y < 0 || screen.y > Screen.height) continue;
            // Depth under 25 m is near, under 80 m is medium, and the rest is far.
            seen[screen.z < 25f ? 0 : screen.z < 80f ? 1 : 2]++;
        }
        Near = seen[0]; Medium = seen[1]; Far = seen[2]; Visible = Near + Medium + Far;
        Batches = 0; Triangles = 0;
        // For example, 600 near residents make 2 batches and 1,080,000 triangles.
        for(int i = 0; i < 3; i++) { Batches += (seen[i] + BatchSize - 1) / BatchSize; Triangles += (long)seen[i] * LodTriangles[i]; }
    }
}
}
