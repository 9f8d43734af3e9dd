using UnityEngine;

namespace Garrito.Universe {
// The space around the hub: a shell of stars; in open space a camera's range reaches the shell, an interior keeps its own.
public sealed class UniverseAtmosphere : MonoBehaviour {
    const float Shell = 420f;
    public static void Grade(Camera camera, bool space) {
        // The far plane is raised to at least 504 (420 × 1.2) so the shell stays inside it. It is
        // never lowered, and an interior's range is left as it is.
        if(space) camera.farClipPlane = Mathf.Max(camera.farClipPlane, Shell * 1.2f);
    }
    void Start() {
        var stars = new GameObject("Stars").transform; stars.SetParent(transform, false);
        var glow = new Material(Shader.Find("Universal Render Pipeline/Unlit")) { color = new Color(.85f, .88f, 1f) };
        // A fixed seed gives the same sky on every run.
        var random = new System.Random(7);
        for(int i = 0; i < 160; i++) {
            var direction = new Vector3((float)random.NextDouble() * 2 - 1, (float)random.NextDouble() * 2 - 1, (float)random.NextDouble() * 2 - 1).normalized;
            var star = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(star.GetComponent<Collider>());
            star.transform.SetParent(stars, false); star.transform.position = direction * Shell; star.transform.rotation = Quaternion.LookRotation(direction); // the quad's face (-z) toward the hub
            star.transform.localScale = Vector3.one * (.6f + 1.4f * (float)random.NextDouble());
            star.GetComponent<Renderer>().sharedMaterial = glow;
        }
    }
}
}
