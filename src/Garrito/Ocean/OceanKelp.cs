/*
 * Converts kelp and seagrass materials to the kelp shader and writes each one's vertical extent
 * into `_KelpB` so the shader can sway it. District hierarchies are patched by `Patch`, both from
 * `Init` and on each "district-loaded" event. `Patch` builds one replacement material per source
 * material and swaps it into the renderers. Scatter materials sit in a non-public dictionary on
 * `OceanStreaming`, which `Tick` reads by reflection. Those are converted in place, with their
 * heights taken from the scatter prefab. `Init` has to run first, because it sets `Instance` and
 * the reflected field that `Tick` depends on.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Garrito.Ocean {
public sealed class OceanKelp : OceanSystem
{
    public static OceanKelp Instance { get; private set; }
    /// <summary>
    /// Counts distinct district replacements plus scatter materials converted in place.
    /// </summary>
    public int PatchedMaterials { get { return replaced.Count + patchedInPlace.Count; } }
    /// <summary>
    /// Grows by one for each renderer whose material array a `Patch` call rewrote. Later calls
    /// don't recount it, because its materials are then no longer keys in `replaced`.
    /// </summary>
    public int PatchedRenderers { get; private set; }

    static Shader shader;

    /// <summary>
    /// Shader inputs carried over from the source material by `CopyInputs`. `KelpB` takes the
    /// vector from `Sway`.
    /// </summary>
    public static readonly int BaseColor = Shader.PropertyToID("baseColorFactor");
    public static readonly int BaseTex = Shader.PropertyToID("baseColorTexture");
    public static readonly int BaseTexST = Shader.PropertyToID("baseColorTexture_ST");
    public static readonly int Metallic = Shader.PropertyToID("metallicFactor");
    public static readonly int Roughness = Shader.PropertyToID("roughnessFactor");
    public static readonly int Emissive = Shader.PropertyToID("emissiveFactor");
    public static readonly int KelpB = Shader.PropertyToID("_KelpB");

    /// <summary>
    /// A name is kelp when it matches `Kelp` and not `NotKelp`. `Grass` only picks the stronger
    /// lean in `Sway`.
    /// </summary>
    static readonly Regex Kelp = new Regex("kelp|seagrass", RegexOptions.IgnoreCase);
    static readonly Regex NotKelp = new Regex("holdfast|anemone|root", RegexOptions.IgnoreCase);
    static readonly Regex Grass = new Regex("seagrass", RegexOptions.IgnoreCase);

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Register() { OceanSystems.Register<OceanKelp>(order: 120); }

    /// <summary>
    /// For example, "KelpBlade" passes, while "KelpHoldfast" and "SeagrassRoot" fail on `NotKelp`;
    /// null or empty also fails.
    /// </summary>
    public static bool IsKelp(string materialName)
    {
        return !string.IsNullOrEmpty(materialName) && Kelp.IsMatch(materialName) && !NotKelp.IsMatch(materialName);
    }

    public static Shader KelpShader
    {
        get
        {
            // Cached once found. The shader of the bundled sample material is preferred, and
            // lookup by name is the fallback.
            if (shader) return shader;
            var sample = Resources.Load<Material>("Ocean/Materials/OceanKelp");
            shader = sample ? sample.shader : Shader.Find("Garrito/OceanKelp");
            return shader;
        }
    }

    public static Material NewMaterial()
    {
        var sample = Resources.Load<Material>("Ocean/Materials/OceanKelp");
        // Cloning the sample keeps its default property values. A bare shader material starts from
        // the shader defaults.
        return sample ? new Material(sample) : new Material(KelpShader);
    }

    public override void Init()
    {
        Instance = this;
        // With no shader nothing is patched, and `Tick` also returns early.
        if (!KelpShader)
        {
            Debug.LogWarning("Thalassa kelp: shader Garrito/OceanKelp missing");
            return;
        }
        if (Ctx.City) Patch(Ctx.City);
        // Districts that stream in later get patched as they arrive.
        OceanBus.On<OceanEvents.DistrictInfo>("district-loaded", d => { if (d?.Root) Patch(d.Root); });
        if (Ctx.Stream != null)
            foreach (var id in new List<string>(Ctx.Stream.DistrictIds))
            {
                var root = Ctx.Stream.DistrictRoot(id);
                if (root) Patch(root);
            }
        // Stays null if the field isn't there; `Tick` then logs once and does nothing.
        scatterField = typeof(OceanStreaming).GetField("instanceMaterials",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
    }

    public override void Dispose() { if (ReferenceEquals(Instance, this)) Instance = null; }

    // -------------------------------------------------------------- scatter -

    System.Reflection.FieldInfo scatterField;
    /// <summary>
    /// Starting at -1 means the first readable dictionary is scanned even when it is empty.
    /// </summary>
    int scatterSeen = -1;
    bool scatterWarned;

    // The shared scatter materials live inside OceanStreaming; whenever their count changes, the new
    // kelp materials among them are converted in place to the kelp shader.
    public override void Tick(float dt)
    {
        if (Ctx.Stream == null || !KelpShader)
            return;
        if (scatterField == null)
        {
            if (!scatterWarned)
            {
                scatterWarned = true;
                Debug.Log("Thalassa kelp: scatter materials not reachable (OceanStreaming.instanceMaterials) — scatter kelp stays static");
            }
            return;
        }
        // A rescan happens only when the entry count changes. A value replaced under an existing
        // key, with the count unchanged, isn't revisited.
        if (!(scatterField.GetValue(Ctx.Stream) is System.Collections.IDictionary dict) || dict.Count == scatterSeen)
            return;
        scatterSeen = dict.Count;
        foreach (System.Collections.DictionaryEntry kv in dict)
            PatchScatter(kv.Key as string, kv.Value as Material);
    }

    // --------------------------------------------------------------- districts -

    readonly Dictionary<int, Material> replaced = new Dictionary<int, Material>();
    readonly HashSet<Material> patchedInPlace = new HashSet<Material>();

    /// <summary>
    /// Two passes run. The first collects, per source material, the lowest and highest y of every
    /// submesh using it across the subtree. The second swaps in the replacements, including ones
    /// made by earlier calls.
    /// </summary>
    public void Patch(Transform root)
    {
        if (!root || !KelpShader) return;

        var ranges = new Dictionary<int, Range>();
        var sources = new Dictionary<int, Material>();
        var renderers = root.GetComponentsInChildren<Renderer>(true);
        foreach (var r in renderers)
        {
            var mesh = MeshOf(r);
            if (!mesh) continue;
            var mats = r.sharedMaterials;
            // Material slots beyond the mesh's submesh count have no geometry and are skipped.
            for (int i = 0; i < mats.Length && i < mesh.subMeshCount; i++)
            {
                var m = mats[i];
                // Materials already on the kelp shader are skipped, so patching the same root
                // twice adds nothing.
                if (!m || m.shader == KelpShader || !IsKelp(m.name)) continue;
                var id = m.GetInstanceID();
                if (!ranges.TryGetValue(id, out var range)) { ranges[id] = range = new Range { name = m.name }; sources[id] = m; }
                var b = SubBounds(mesh, i);
                range.min = Mathf.Min(range.min, b.min.y);
                range.max = Mathf.Max(range.max, b.max.y);
                if (mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Color)) range.colors = true; else range.noColors = true;
            }
        }
        if (ranges.Count == 0) return;

        // A material replaced in an earlier call keeps its first range. Extents seen in later
        // districts don't update it.
        foreach (var kv in ranges)
            if (!replaced.ContainsKey(kv.Key))
                replaced[kv.Key] = Make(sources[kv.Key], kv.Value.min, kv.Value.max, kv.Value.colors);

        foreach (var r in renderers)
        {
            var mats = r.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < mats.Length; i++)
                if (mats[i] && replaced.TryGetValue(mats[i].GetInstanceID(), out var nm)) { mats[i] = nm; changed = true; }
            // `sharedMaterials` hands back an array copy, so the edited array must be assigned
            // back.
            if (changed) { r.sharedMaterials = mats; PatchedRenderers++; }
        }
    }

    static Mesh MeshOf(Renderer r)
    {
        if (r is SkinnedMeshRenderer skin) return skin.sharedMesh;
        var f = r.GetComponent<MeshFilter>();
        return f ? f.sharedMesh : null;
    }

    static Bounds SubBounds(Mesh mesh, int i)
    {
        var b = mesh.GetSubMesh(i).bounds;               // the vertex range under this material
        // A submesh with zero-size bounds falls back to the whole mesh's bounds.
        return b.size.sqrMagnitude > 0f ? b : mesh.bounds;
    }

    /// <summary>
    /// Starts inverted, so the first `Min`/`Max` sets both ends.
    /// </summary>
    sealed class Range { public float min = float.PositiveInfinity, max = -float.PositiveInfinity; public bool colors, noColors; public string name; }

    static Vector4 Sway(string name, float minY, float maxY)
    {
        // Example: minY 2, maxY 6 gives span 4. Kelp then yields (2, 0.25, 0.18, 0), and seagrass
        // a third component of 0.36. Spans under 0.5 are raised to 0.5.
        var span = Mathf.Max(0.5f, maxY - minY);
        var lean = Grass.IsMatch(name) ? 0.09f : 0.045f;
        return new Vector4(minY, 1f / span, span * lean, 0f);
    }

    static void CopyInputs(Material from, Material to)
    {
        if (from.HasProperty(BaseColor)) to.SetColor(BaseColor, from.GetColor(BaseColor));
        // Textures are copied only when non-null, so the target's own texture stays otherwise.
        if (from.HasProperty(BaseTex)) { var t = from.GetTexture(BaseTex); if (t) to.SetTexture(BaseTex, t); }
        if (from.HasProperty(BaseTexST)) to.SetVector(BaseTexST, from.GetVector(BaseTexST));
        if (from.HasProperty(Metallic)) to.SetFloat(Metallic, from.GetFloat(Metallic));
        if (from.HasProperty(Roughness)) to.SetFloat(Roughness, from.GetFloat(Roughness));
        if (from.HasProperty(Emissive)) to.SetColor(Emissive, from.GetColor(Emissive));
    }

    static Material Make(Material source, float minY, float maxY, bool colors)
    {
        var m = NewMaterial();
        m.name = source.name;
        CopyInputs(source, m);
        m.SetVector(KelpB, Sway(source.name, minY, maxY));
        m.SetFloat("_VertexColors", colors ? 1 : 0);
        // A cull value of 0 renders both faces, matching `doubleSided` in `OceanLife.Lit`.
        m.SetFloat("_Cull", 0f);
        m.enableInstancing = true;
        return m;
    }

    // ------------------------------------------------------------- scatter path -

    void PatchScatter(string key, Material m)
    {
        // Changes the shared material itself, so every scatter instance using it switches at once.
        // `patchedInPlace` stops repeat work.
        if (!m || patchedInPlace.Contains(m) || m.shader == KelpShader || !IsKelp(m.name) || string.IsNullOrEmpty(key)) return;
        var parts = key.Split(':');
        // The key must have at least three colon-separated parts: kind, then two integers. The
        // third integer is matched against material instance ids in the kind's prefab.
        if (parts.Length < 3 || !int.TryParse(parts[1], out var scale) || !int.TryParse(parts[2], out var variant)) return;
        if (!Bounds(parts[0], variant, out float minY, out float maxY, out bool colors)) return;
        // The clone keeps the values from before the shader switch, so they can be copied back
        // after it.
        var temp = new Material(m);
        m.shader = KelpShader;
        CopyInputs(temp, m);
        Object.Destroy(temp);
        m.SetVector(KelpB, Sway(m.name, minY, maxY));
        m.SetFloat("_VertexColors", colors ? 1 : 0);
        m.SetFloat("_Cull", 0f);
        m.enableInstancing = true;
        patchedInPlace.Add(m);
    }

    // Heights come from the prefab the pass instanced.
    bool Bounds(string kind, int sourceMaterialId, out float minY, out float maxY, out bool colors)
    {
        // Left inverted when nothing matches, so the final check returns false.
        minY = float.PositiveInfinity; maxY = -float.PositiveInfinity; colors = false;
        string file = null;
        // The kind's entry in the scatter data's "kinds" map names a model file. For example,
        // "kelp_a.glb" loads from Resources as "Ocean/kelp_a".
        if (Ctx.Data?.Scatter != null && OceanData.Obj(OceanData.Get(Ctx.Data.Scatter, "kinds")).TryGetValue(kind, out object kd))
            file = OceanData.Str(kd, "");
        if (string.IsNullOrEmpty(file)) return false;
        var prefab = Resources.Load<GameObject>("Ocean/" + file.Replace(".glb", ""));
        if (!prefab) return false;
        foreach (var r in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            var mesh = MeshOf(r);
            if (!mesh) continue;
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length && i < mesh.subMeshCount; i++)
                if (mats[i] && mats[i].GetInstanceID() == sourceMaterialId)
                {
                    var b = SubBounds(mesh, i);
                    minY = Mathf.Min(minY, b.min.y);
                    maxY = Mathf.Max(maxY, b.max.y);
                    colors = colors || mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Color);
                }
        }
        // True only if at least one submesh used the material.
        return minY <= maxY;
    }
}
}
