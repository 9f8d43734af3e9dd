// Stand-in for Unity (cameras with real projection, lights, renderers, meshes, materials, textures with PNG
// encoding and JPEG through LibJpeg.NET, screenshots, audio sources and clips, animation, colliders, the
// CharacterController, and Physics raycasts, capsule and box overlaps and box casts against sphere, box and
// mesh-bounds colliders), written from this project's calls. Rendering, audio and animation are plain data:
// nothing is drawn, heard or played.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Models Unity's rendering, audio, animation and physics types as data. Cameras project
    /// through their transform and field of view, and textures keep a colour array that EncodeToPNG
    /// and EncodeToJPG write out. Colliders answer queries through Hit and Closest: Physics.Raycast
    /// and the CharacterController take the nearest ray hit through Physics.Nearest, while overlaps
    /// and box casts test each collider's point nearest the probe.
    /// </summary>
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public struct SubMeshDescriptor { public Bounds bounds { get; set; } }
}
// URP, video, playables and the audio mixer: named by the scripts' usings, and URP's camera data.
namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalAdditionalCameraData : Behaviour { public bool renderPostProcessing { get; set; } }
    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera cam) => cam.GetComponent<UniversalAdditionalCameraData>() ?? cam.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}
namespace UnityEngine.Video { public sealed class VideoPlayer : Behaviour { } }
namespace UnityEngine.Playables { public sealed class PlayableDirector : Behaviour { } }
namespace UnityEngine.Audio { public sealed class AudioMixer : Object { } }

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color ambientLight { get; set; }
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = .01f;
        public static Color fogColor { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
    }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    /// <summary>
    /// This stub always reports Linear; Unity reports the colour space set in the project's player
    /// settings.
    /// </summary>
    public static class QualitySettings { public static int vSyncCount { get; set; } = 1; public static ColorSpace activeColorSpace => ColorSpace.Linear; }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public float aspect => pixelWidth / (float)pixelHeight;
        /// <summary>
        /// This stub always uses the screen size; Unity uses the target texture's size when one is
        /// set, scaled by the camera's viewport rect.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public static Camera main => Engine.Find<Camera>(false).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        float TanHalf => Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float h = local.z * TanHalf, w = h * aspect;
            return new Vector3((local.x / w + 1f) * .5f * pixelWidth, (local.y / h + 1f) * .5f * pixelHeight, local.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 p) { var s = WorldToScreenPoint(p); return new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z); }
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
        public RenderTexture targetTexture { get; set; }
        // Nothing is drawn: a render fills the target with the clear colour.
        public void Render() { if (targetTexture != null) targetTexture.fill = backgroundColor; }
        public Ray ScreenPointToRay(Vector3 screen)
        {
            float nx = screen.x / pixelWidth * 2f - 1f, ny = screen.y / pixelHeight * 2f - 1f;
            var dir = transform.rotation * new Vector3(nx * TanHalf * aspect, ny * TanHalf, 1f);
            return new Ray(transform.position + dir * nearClipPlane, dir);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }
    public sealed class AudioListener : Behaviour { }
    // An animator is plain: present so that a rig can be checked for its animation writers; nothing plays.
    public sealed class Animator : Behaviour { }
    // Audio is plain: sources keep their settings and know whether they play; nothing is heard.
    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
    }
    /// <summary>
    /// This stub reads the real-time clock; Unity's dspTime is the audio system's own time, counted
    /// from the samples it has processed.
    /// </summary>
    public static class AudioSettings { public static double dspTime => Time.realtimeSinceStartupAsDouble; }
    public sealed class AudioSource : Behaviour
    {
        double until = -1;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying => until >= 0 && (loop || AudioSettings.dspTime < until);
        public void Play() => PlayScheduled(AudioSettings.dspTime);
        public void PlayScheduled(double time) => until = clip ? time + clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)) : -1;
        public void Stop() => until = -1;
        /// <summary>
        /// This stub treats Pause the same as Stop; in Unity a paused source keeps its playback
        /// position so it can resume.
        /// </summary>
        public void Pause() => until = -1;
    }
    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }


    public class Shader : Object
    {
        static readonly List<string> properties = new List<string>();
        /// <summary>
        /// This stub always returns a new shader, whatever the name; Unity's Shader.Find returns
        /// null for a name it does not know.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) { int i = properties.IndexOf(name); if (i < 0) { i = properties.Count; properties.Add(name); } return i; }
        internal static string PropertyName(int id) => properties[id];
        internal static readonly Dictionary<string, object> globals = new Dictionary<string, object>();
        public static void SetGlobalFloat(int id, float v) => globals[PropertyName(id)] = v;
        public bool isSupported => true;
    }
    // A material holds the properties set on it (or copied from its source); it has a property once set.
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public void SetColor(string n, Color c) => props[n] = c;
        internal void CopyFrom(MaterialPropertyBlock o) { props.Clear(); foreach (var p in o.props) props[p.Key] = p.Value; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader; name = source.name;
            foreach (var p in source.props) props[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
        }
        internal Material() { shader = new Shader { name = "Universal Render Pipeline/Lit" }; }
        public Color color { get => GetColor("_BaseColor"); set { SetColor("_BaseColor", value); SetColor("_Color", value); } }
        public void SetColor(string n, Color c) => props[n] = c;
        public Color GetColor(string n) => props.TryGetValue(n, out var v) && v is Color c ? c : Color.white;
        public void SetColor(int id, Color c) => SetColor(Shader.PropertyName(id), c);
        public Color GetColor(int id) => GetColor(Shader.PropertyName(id));
        public void SetTexture(int id, Texture t) => props[Shader.PropertyName(id)] = t;
        public void EnableKeyword(string k) => keywords.Add(k);
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
        public bool HasProperty(string n) => props.ContainsKey(n);
        public bool HasProperty(int id) => props.ContainsKey(Shader.PropertyName(id));
        public void SetFloat(string n, float v) => props[n] = v;
        public void SetFloat(int id, float v) => SetFloat(Shader.PropertyName(id), v);
        public float GetFloat(string n) => props.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat(Shader.PropertyName(id));
        public void SetVector(string n, Vector4 v) => props[n] = v;
        public void SetVector(int id, Vector4 v) => SetVector(Shader.PropertyName(id), v);
        public Vector4 GetVector(string n) => props.TryGetValue(n, out var v) && v is Vector4 f ? f : default;
        public Vector4 GetVector(int id) => GetVector(Shader.PropertyName(id));
        public void SetTexture(string n, Texture t) => props[n] = t;
        public Texture mainTexture { set => props["_MainTex"] = value; }
        public Vector2 mainTextureScale { set => props["_MainTex_ST"] = value; }
        public Texture GetTexture(string n) => props.TryGetValue(n, out var v) ? v as Texture : null;
        public Texture GetTexture(int id) => GetTexture(Shader.PropertyName(id));
    }

    public enum TextureFormat { RGBA32 = 4, RGB24 = 3, ARGB32 = 5, RGBAHalf = 17 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// This stub drops the rect, pivot and pixels-per-unit and keeps only the texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }
    public sealed class AnimationClip : Object { public float length { get; set; } = 1f; }
    public sealed class AnimationState
    {
        public AnimationClip clip { get; }
        public WrapMode wrapMode { get; set; }
        public bool enabled { get; set; }
        public float speed { get; set; } = 1f;
        public float time { get; set; }
        public float normalizedTime { set => time = value * clip.length; }
    }
    // Clips and their states, by name, as a model asset brings them; the blank placeholder models bring none,
    // so nothing plays.
    public sealed class Animation : Behaviour
    {
        readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();
        public bool playAutomatically { get; set; } = true;
        public AnimationClip clip { get; set; }
        public AnimationClip GetClip(string name) => states.TryGetValue(name, out var s) ? s.clip : null;
        public AnimationState this[string name] => states.TryGetValue(name, out var s) ? s : null;
        public bool Play(string name) { var s = this[name]; if (s == null) return false; foreach (var o in states.Values) o.enabled = false; s.enabled = true; s.time = 0; return true; }
        /// <summary>
        /// This stub switches at once; Unity blends from the playing clips over fade seconds.
        /// </summary>
        public void CrossFade(string name, float fade) => Play(name);
        public void Stop() { foreach (var s in states.Values) s.enabled = false; }
        /// <summary>
        /// This stub does nothing; Unity's Sample applies the enabled states at their current times
        /// to the animated objects.
        /// </summary>
        public void Sample() { }
    }
    public enum RenderTextureFormat { ARGB32, ARGBHalf }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public sealed class RenderTexture : Texture
    {
        internal Color fill;
        public static RenderTexture active { get; set; }
        /// <summary>
        /// This stub does not pool: each call makes a new texture, the depth, format and read-write
        /// arguments are ignored, and ReleaseTemporary frees nothing.
        /// </summary>
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat format, RenderTextureReadWrite rw) => new RenderTexture { width = w, height = h };
        public static void ReleaseTemporary(RenderTexture t) { }
    }
    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }
        public void SetPixels(Color[] c) { if (c.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height"); Array.Copy(c, pixels, c.Length); }
        public void SetPixels32(Color32[] c) { for (int i = 0; i < pixels.Length; i++) pixels[i] = c[i]; }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        /// <summary>
        /// This stub always clamps and ignores wrapMode; in Unity, out-of-range coordinates are
        /// clamped or repeated by the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        // Reads the active render target (its clear colour: nothing is drawn).
        public void ReadPixels(Rect r, int x, int y) { var rt = RenderTexture.active; Fill(rt != null ? rt.fill : Color.black); }
        public void Reinitialize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        internal void Fill(Color c) { for (int i = 0; i < pixels.Length; i++) pixels[i] = c; }
        // An 8-bit RGBA PNG of the pixels (row 0 of the texture is the bottom of the image).
        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            for (int y = 0; y < height; y++) { raw.WriteByte(0); raw.Write(TopRow(y, 4)); }
            var packed = new MemoryStream();
            using (var z = new System.IO.Compression.ZLibStream(packed, System.IO.Compression.CompressionLevel.Optimal, true)) raw.WriteTo(z);
            var png = new MemoryStream(); png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var head = new byte[13]; BigEndian(head, 0, width); BigEndian(head, 4, height); head[8] = 8; head[9] = 6;
            Chunk(png, "IHDR", head); Chunk(png, "IDAT", packed.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
        // Row y counted from the top of the image, 8 bits a channel: RGB (3 channels) or RGBA (4).
        internal byte[] TopRow(int y, int channels)
        {
            var b = new byte[width * channels];
            for (int x = 0; x < width; x++)
            {
                Color32 c = pixels[(height - 1 - y) * width + x];
                b[x * channels] = c.r; b[x * channels + 1] = c.g; b[x * channels + 2] = c.b; if (channels == 4) b[x * channels + 3] = c.a;
            }
            return b;
        }
        static void BigEndian(byte[] b, int at, long v) { for (int i = 0; i < 4; i++) b[at + i] = (byte)(v >> (24 - 8 * i)); }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var b = new byte[4]; BigEndian(b, 0, data.Length); s.Write(b);
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray(); s.Write(body);
            uint crc = 0xFFFFFFFF;
            foreach (var x in body) { crc ^= x; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1)); }
            BigEndian(b, 0, ~crc); s.Write(b);
        }
        internal static Texture2D FromFile(string file) => new Texture2D(1, 1) { name = Path.GetFileNameWithoutExtension(file) };
    }
    // JPEG through LibJpeg.NET: the texture's rows, top first, as 8-bit RGB.
    public static class ImageConversion
    {
        public static byte[] EncodeToJPG(Texture2D tex, int quality = 75)
        {
            var rows = new BitMiracle.LibJpeg.SampleRow[tex.height];
            for (int y = 0; y < tex.height; y++) rows[y] = new BitMiracle.LibJpeg.SampleRow(tex.TopRow(y, 3), tex.width, 8, 3);
            using var img = new BitMiracle.LibJpeg.JpegImage(rows, BitMiracle.LibJpeg.Colorspace.RGB);
            var ms = new MemoryStream();
            img.WriteJpeg(ms, new BitMiracle.LibJpeg.CompressionParameters { Quality = quality });
            return ms.ToArray();
        }
        /// <summary>
        /// This stub decodes JPEG only and always returns true. A one-channel image copies its
        /// channel into red, green and blue, and alpha is 255. Unity's LoadImage also reads PNG and
        /// returns false for data it cannot load.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            using var img = new BitMiracle.LibJpeg.JpegImage(new MemoryStream(data));
            tex.Reinitialize(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
            {
                var b = img.GetRow(y).ToBytes(); int k = img.ComponentsPerSample;
                for (int x = 0; x < img.Width; x++) tex.SetPixel(x, img.Height - 1 - y, new Color32(b[x * k], b[x * k + (k > 1 ? 1 : 0)], b[x * k + (k > 2 ? 2 : 0)], 255));
            }
            return true;
        }
    }
    // No renderer draws here: a screenshot is the screen in the main camera's clear colour.
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
            var shot = new Texture2D(Screen.width, Screen.height); var cam = Camera.main;
            shot.Fill(cam ? cam.backgroundColor : Color.black);
            File.WriteAllBytes(filename, shot.EncodeToPNG());
        }
    }
    public sealed class Font : Object { public Material material { get; } = new Material(); }
    public static class StaticBatchingUtility { public static void Combine(GameObject[] gos, GameObject staticBatchRoot) { } }

    // Vertex and index data as Unity keeps it: sub-meshes of triangles, up to four UV channels.
    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        List<int[]> subs = new List<int[]> { new int[0] };
        readonly List<Vector4>[] uvs = new List<Vector4>[4];
        readonly int[] uvDims = new int[4];
        public Bounds bounds { get; set; }
        public bool isReadable => true;
        public Rendering.IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Color[] colors { get; set; } = new Color[0];
        public Vector2[] uv { set => SetUVs(0, value.ToList()); }
        public int[] triangles { get => subs.SelectMany(t => t).ToArray(); set { subs = new List<int[]> { (int[])value.Clone() }; RecalculateBounds(); } }
        public int subMeshCount
        {
            get => subs.Count;
            set { subs = subs.Take(value).ToList(); while (subs.Count < value) subs.Add(new int[0]); }
        }
        public int[] GetTriangles(int submesh) => (int[])subs[submesh].Clone();
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) { subs[submesh] = triangles.ToArray(); if (calculateBounds) RecalculateBounds(); }
        public bool HasVertexAttribute(Rendering.VertexAttribute a) => a >= Rendering.VertexAttribute.TexCoord0 ? uvs[a - Rendering.VertexAttribute.TexCoord0] != null : (a == Rendering.VertexAttribute.Position ? verts : a == Rendering.VertexAttribute.Normal ? normals : a == Rendering.VertexAttribute.Color ? (Array)colors : tangents).Length > 0;
        public int GetVertexAttributeDimension(Rendering.VertexAttribute a) => a >= Rendering.VertexAttribute.TexCoord0 ? uvDims[a - Rendering.VertexAttribute.TexCoord0] : a == Rendering.VertexAttribute.Tangent || a == Rendering.VertexAttribute.Color ? 4 : 3;
        public void GetUVs(int channel, List<Vector4> uvs) { uvs.Clear(); if (this.uvs[channel] != null) uvs.AddRange(this.uvs[channel]); }
        public void SetUVs(int channel, List<Vector2> uvs) { this.uvs[channel] = uvs.Select(v => (Vector4)v).ToList(); uvDims[channel] = 2; }
        public void SetUVs(int channel, List<Vector4> uvs) { this.uvs[channel] = uvs.ToList(); uvDims[channel] = 4; }
        /// <summary>
        /// This stub leaves normals untouched; Unity computes them from the triangles and vertices.
        /// </summary>
        public void RecalculateNormals() { }
        /// <summary>
        /// In this stub, every sub-mesh reports the whole mesh's bounds; Unity gives each sub-mesh
        /// the bounds of its own triangles.
        /// </summary>
        public Rendering.SubMeshDescriptor GetSubMesh(int i) => new Rendering.SubMeshDescriptor { bounds = bounds };
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero); foreach (var v in verts) b.Encapsulate(v); bounds = b;
        }
        /// <summary>
        /// This stub sets only the name and bounds, so vertices and triangles stay empty; Unity's
        /// built-in primitives carry full geometry.
        /// </summary>
        internal static Mesh Primitive(PrimitiveType t)
        {
            var size = t == PrimitiveType.Plane ? new Vector3(10, 0, 10) : t == PrimitiveType.Quad ? new Vector3(1, 1, 0) : t == PrimitiveType.Capsule || t == PrimitiveType.Cylinder ? new Vector3(1, 2, 1) : Vector3.one;
            return new Mesh { name = t.ToString(), bounds = new Bounds(Vector3.zero, size) };
        }
    }
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
    public class Renderer : Component
    {
        bool on = true;
        public bool enabled { get => on; set => on = value; }
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public void GetPropertyBlock(MaterialPropertyBlock b) => b.CopyFrom(block);
        public void SetPropertyBlock(MaterialPropertyBlock b) => block.CopyFrom(b);
        protected virtual Bounds LocalBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
        // The world box around the local bounds, as Unity gives it.
        public Bounds bounds => WorldBox(transform, LocalBounds);
        internal static Bounds WorldBox(Transform t, Bounds lb)
        {
            var m = t.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
    }
    public sealed class MeshRenderer : Renderer { }
    public enum TextAlignment { Left, Center, Right }
    // 3D text: its renderer draws the font's glyphs; nothing is drawn here.
    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }
    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        protected override Bounds LocalBounds => sharedMesh?.bounds ?? default;
    }
    public struct LOD { public Renderer[] renderers; }
    public sealed class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public LOD[] GetLODs() => (LOD[])lods.Clone();
        public void SetLODs(LOD[] lods) => this.lods = (LOD[])lods.Clone();
    }
    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public int positionCount { set => Array.Resize(ref points, value); }
        public void SetPosition(int i, Vector3 p) => points[i] = p;
        protected override Bounds LocalBounds
        {
            get { if (points.Length == 0) return default; var b = new Bounds(points[0], Vector3.zero); foreach (var p in points) b.Encapsulate(p); if (useWorldSpace) b.center = transform.InverseTransformPoint(b.center); return b; }
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        protected virtual Bounds LocalBounds => default;
        public Bounds bounds => Renderer.WorldBox(transform, LocalBounds);
        internal virtual bool Hit(Ray ray, out float distance, out Vector3 normal) { distance = 0; normal = default; return false; }
        // The collider's point nearest to p (p itself inside it); none for a collider without a volume here.
        internal virtual Vector3? Closest(Vector3 p) => null;
        internal static Vector3 BoxClosest(Transform t, Bounds box, Vector3 p)
        {
            var l = t.InverseTransformPoint(p) - box.center; var h = box.extents;
            return t.TransformPoint(box.center + new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z)));
        }
    }
    public sealed class SphereCollider : Collider
    {
        public float radius { get; set; } = .5f;
        public Vector3 center { get; set; }
        // The sphere in world space: its centre, and its radius scaled by the largest axis.
        Vector3 WorldCenter(out float r)
        {
            var s = transform.lossyScale; r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            return transform.TransformPoint(center);
        }
        internal override bool Hit(Ray ray, out float distance, out Vector3 normal)
        {
            var c = WorldCenter(out float r); var oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction), q = oc.sqrMagnitude - r * r, disc = b * b - q;
            distance = 0; normal = default;
            if (disc < 0) return false;
            // In this stub, when the ray starts inside the sphere, the exit point counts as a hit;
            // Unity's raycasts do not detect a collider that contains the ray's origin.
            float sq = Mathf.Sqrt(disc), t = -b - sq; if (t < 0) t = -b + sq; if (t < 0) return false;
            distance = t; normal = (ray.GetPoint(t) - c).normalized; return true;
        }
        internal override Vector3? Closest(Vector3 p)
        {
            var c = WorldCenter(out float r); var d = p - c;
            return d.magnitude <= r ? p : c + d.normalized * r;
        }
    }
    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
        internal override bool Hit(Ray ray, out float distance, out Vector3 normal) => Box(transform, LocalBounds, ray, out distance, out normal);
        protected override Bounds LocalBounds => new Bounds(center, size);
        internal override Vector3? Closest(Vector3 p) => BoxClosest(transform, LocalBounds, p);
        // A ray against a box in the local space of a transform.
        internal static bool Box(Transform transform, Bounds box, Ray ray, out float distance, out Vector3 normal)
        {
            var inv = transform.worldToLocalMatrix;
            var o = inv.MultiplyPoint3x4(ray.origin) - box.center; var d = inv.MultiplyVector(ray.direction);
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = 0;
            distance = 0; normal = default;
            for (int i = 0; i < 3; i++)
            {
                float h = box.extents[i];
                if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < -h || o[i] > h) return false; continue; }
                float a = (-h - o[i]) / d[i], b = (h - o[i]) / d[i]; if (a > b) { var k = a; a = b; b = k; }
                if (a > tmin) { tmin = a; axis = i; }
                tmax = Mathf.Min(tmax, b);
            }
            if (tmax < Mathf.Max(tmin, 0)) return false;
            // In this stub, an origin inside the box gives a hit at distance 0; Unity reports no
            // hit on a collider that contains the ray's origin.
            var localHit = o + d * Mathf.Max(tmin, 0);
            distance = Vector3.Distance(ray.origin, transform.TransformPoint(localHit + box.center));
            var n = Vector3.zero; n[axis] = -Mathf.Sign(d[axis]); normal = transform.TransformDirection(n).normalized;
            return true;
        }
    }
    /// <summary>
    /// This stub's capsule has no shape: it keeps the base Hit and Closest, so rays never hit it
    /// and overlaps never find it. Unity's capsule colliders are hit like any other.
    /// </summary>
    public sealed class CapsuleCollider : Collider { }
    // A mesh is hit as the box of its bounds (a plane is a flat box).
    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        Mesh Shape => sharedMesh ?? GetComponent<MeshFilter>()?.sharedMesh;
        protected override Bounds LocalBounds => Shape?.bounds ?? default;
        internal override Vector3? Closest(Vector3 p) => BoxClosest(transform, LocalBounds, p);
        internal override bool Hit(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0; normal = default;
            return Shape?.bounds is Bounds b && BoxCollider.Box(transform, b, ray, out distance, out normal);
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
    public class ControllerColliderHit
    {
        public Collider collider { get; internal set; }
    }

    // A capsule walker: Move slides along the colliders it meets (rays from the capsule), climbs what
    // is within stepOffset, stands on the ground below its feet and tells its scripts of each contact.
    public sealed class CharacterController : Collider
    {
        public float height { get; set; } = 2f;
        public float radius { get; set; } = .5f;
        public Vector3 center { get; set; }
        public float stepOffset { get; set; } = .3f;
        public float slopeLimit { get; set; } = 45f;
        public float skinWidth { get; set; } = .08f;
        public float minMoveDistance { get; set; } = .001f;
        public bool isGrounded { get; private set; }

        bool Cast(Vector3 from, Vector3 dir, float length, out RaycastHit hit) =>
            Physics.Nearest(new Ray(from, dir), Engine.Find<Collider>(false).Where(c => c.enabled && !(c is CharacterController) && !c.transform.IsChildOf(transform)), length, out hit);
        void Touch(RaycastHit hit)
        {
            var contact = new ControllerColliderHit { collider = hit.collider };
            foreach (var c in gameObject.GetComponents<MonoBehaviour>()) Engine.Call(c, "OnControllerColliderHit", contact);
        }

        public CollisionFlags Move(Vector3 motion)
        {
            if (motion.magnitude < minMoveDistance) return CollisionFlags.None;
            var flags = CollisionFlags.None; var hits = new List<RaycastHit>();
            float scale = Mathf.Abs(transform.lossyScale.y), half = height * .5f * scale, r = radius * scale;
            var feet = transform.TransformPoint(center) - Vector3.up * half;
            var flat = new Vector3(motion.x, 0, motion.z);
            if (flat.sqrMagnitude > 1e-10f)
            {
                float length = flat.magnitude; var dir = flat / length;
                if (Cast(feet + Vector3.up * (stepOffset + skinWidth), dir, length + r, out var wall))
                {
                    flags |= CollisionFlags.Sides; hits.Add(wall);
                    var along = flat - Vector3.Dot(flat, wall.normal) * wall.normal; along.y = 0;
                    flat = dir * Mathf.Max(0, wall.distance - r) + (Cast(feet + Vector3.up * (stepOffset + skinWidth), along.normalized, along.magnitude + r, out _) ? Vector3.zero : along);
                }
                feet += flat;
            }
            float reach = stepOffset + skinWidth * 2f;
            if (motion.y > 0)
            {
                if (Cast(feet + Vector3.up * half * 2f, Vector3.up, motion.y, out var roof)) { flags |= CollisionFlags.Above; hits.Add(roof); feet.y += Mathf.Max(0, roof.distance - skinWidth); }
                else feet.y += motion.y;
            }
            else if (Cast(feet + Vector3.up * reach, Vector3.down, reach + Mathf.Max(0, -motion.y) + skinWidth, out var ground) && ground.point.y >= feet.y + Mathf.Min(0, motion.y) - skinWidth)
            {
                flags |= CollisionFlags.Below; hits.Add(ground); feet.y = ground.point.y;
            }
            else feet.y += motion.y;
            transform.position += feet - (transform.TransformPoint(center) - Vector3.up * half);
            isGrounded = (flags & CollisionFlags.Below) != 0;
            foreach (var h in hits) Touch(h);
            return flags;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>
        /// This stub leaves the body empty; the queries below read transforms when they are called.
        /// </summary>
        public static void SyncTransforms() { }
        public const int DefaultRaycastLayers = -5;
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Nearest(ray, Live(layerMask), maxDistance, out hit);
        // The nearest of the colliders that the ray meets within maxDistance.
        internal static bool Nearest(Ray ray, IEnumerable<Collider> colliders, float maxDistance, out RaycastHit hit)
        {
            hit = default; float best = maxDistance; bool any = false;
            foreach (var c in colliders)
                if (c.Hit(ray, out float d, out var n) && d <= best) { best = d; any = true; hit = new RaycastHit { collider = c, point = ray.GetPoint(d), normal = n, distance = d }; }
            return any;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Raycast(new Ray(origin, direction), out hit, maxDistance, layerMask);
        // The stand-in has no trigger colliders, so every query meets the same colliders whatever it asks of triggers.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Raycast(origin, direction, out hit, maxDistance, layerMask);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Raycast(origin, direction, out _, maxDistance, layerMask);

        static IEnumerable<Collider> Live(int layerMask) => Engine.Find<Collider>(false).Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0);
        // The capsule as spheres along its segment, each against the collider's nearest point.
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 1 + (int)(Vector3.Distance(point0, point1) / Mathf.Max(radius * .5f, .01f));
            return Live(layerMask).Where(c => Enumerable.Range(0, n + 1).Any(i =>
            {
                var s = Vector3.Lerp(point0, point1, i / (float)n);
                return c.Closest(s) is Vector3 near && (near - s).sqrMagnitude <= radius * radius;
            })).ToArray();
        }
        // A box meets a collider whose point nearest its centre lies in it, or that holds one of its corners.
        static IEnumerable<Collider> InBox(Vector3 center, Vector3 half, Quaternion orientation, int layerMask)
        {
            var inverse = Quaternion.Inverse(orientation);
            bool Inside(Vector3 p) { var l = inverse * (p - center); return Mathf.Abs(l.x) <= half.x && Mathf.Abs(l.y) <= half.y && Mathf.Abs(l.z) <= half.z; }
            var corners = Enumerable.Range(0, 8).Select(i => center + orientation * Vector3.Scale(half, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))).ToArray();
            return Live(layerMask).Where(c => c.Closest(center) is Vector3 near && (Inside(near) || corners.Any(p => (c.Closest(p).Value - p).sqrMagnitude < 1e-8f)));
        }
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => InBox(center, halfExtents, orientation, layerMask).Any();
        // The box swept in steps of its smallest half extent; as in Unity, colliders it overlaps at the start are not hit.
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation, float maxDistance, int layerMask)
        {
            var start = new HashSet<Collider>(InBox(center, halfExtents, orientation, layerMask));
            float step = Mathf.Max(.01f, Mathf.Min(halfExtents.x, Mathf.Min(halfExtents.y, halfExtents.z))); direction = direction.normalized;
            for (float d = Mathf.Min(step, maxDistance); ; d = Mathf.Min(d + step, maxDistance))
            {
                var at = center + direction * d; var c = InBox(at, halfExtents, orientation, layerMask).FirstOrDefault(k => !start.Contains(k));
                // In this stub, the normal is the reverse of the cast direction, and the distance
                // is the step at which the overlap was first seen, so it can overshoot by up to
                // one step. Unity reports the surface normal and the exact sweep distance.
                if (c) { hitInfo = new RaycastHit { collider = c, point = c.Closest(at).Value, normal = direction * -1f, distance = d }; return true; }
                if (d >= maxDistance) { hitInfo = default; return false; }
            }
        }
    }
}
