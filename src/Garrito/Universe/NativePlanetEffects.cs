using UnityEngine;

namespace Garrito.Universe {
// Marks a planet's root so a ray that hits it finds the planet's catalog index.
public sealed class PlanetTarget : MonoBehaviour {
    public int Index { get; set; }
}

// A planet's life in the overview: a slow turn, and a breathing scale while the planet is still emerging.
public sealed class NativePlanetEffects : MonoBehaviour {
    public string PlanetId { get; set; }
    public bool Emerging { get; set; }
    public bool HasAuthoredModel { get; set; }
    public float Radius { get; set; }
    Vector3 scale;
    void Start() { scale = transform.localScale; }
    void Update() {
        if(!NativeHubGlass.Motion) return;
        if(!HasAuthoredModel) transform.Rotate(0, 4f * Time.deltaTime, 0);
        if(Emerging) transform.localScale = scale * (1f + .04f * Mathf.Sin(Time.time * 1.6f));
    }
}

// Barry the whale circling the music planet; without his model a plain stand-in body flies the orbit.
public sealed class NativeBarryOrbit : MonoBehaviour {
    Transform barry;
    float radius;
    void Start() {
        radius = (GetComponent<NativePlanetEffects>() ? GetComponent<NativePlanetEffects>().Radius : 3f) + 2.4f;
        barry = GameObject.CreatePrimitive(PrimitiveType.Capsule).transform;
        barry.name = "Barry"; barry.SetParent(transform.parent, false); barry.localScale = new Vector3(.9f, .9f, 2.2f);
        Destroy(barry.GetComponent<Collider>());
    }
    void Update() {
        float angle = Time.time * (NativeHubGlass.Motion ? .35f : 0f);
        var offset = new Vector3(Mathf.Cos(angle), .25f * Mathf.Sin(angle * 2f), Mathf.Sin(angle)) * radius * transform.localScale.x;
        barry.position = transform.position + offset;
        barry.rotation = Quaternion.LookRotation(new Vector3(-Mathf.Sin(angle), 0, Mathf.Cos(angle)));
    }
    void OnDestroy() { if(barry) Destroy(barry.gameObject); }
}

// The cinema planet's screen glowing through the reels of its films.
public sealed class NativeCinemaLoop : MonoBehaviour {
    static readonly Color[] Reels = { new Color(1f, .42f, .49f), new Color(.55f, .86f, 1f), new Color(1f, .84f, .45f), new Color(.77f, .55f, 1f) };
    Renderer screen;
    void Start() { foreach(var r in GetComponentsInChildren<Renderer>()) if(r.transform.localScale.x > 4f && r.transform.localScale.z < 1f) screen = r; }
    void Update() {
        if(!screen || !NativeHubGlass.Motion) return;
        float reel = Time.time / 6f; int i = Mathf.FloorToInt(reel) % Reels.Length;
        screen.sharedMaterial.SetColor("_EmissionColor", Color.Lerp(Reels[i], Reels[(i + 1) % Reels.Length], Mathf.SmoothStep(0, 1, (reel % 1f - .8f) * 5f)) * 1.4f);
    }
}
}
