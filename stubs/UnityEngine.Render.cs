// Stand-in for Unity's rendering, physics, UI, audio, scene and web-request parts (UnityEngine.Rendering,
// UnityEngine.UI, UnityEngine.Audio, UnityEngine.SceneManagement, UnityEngine.Networking). Nothing is
// drawn or played: these types hold the values the plug-in sets so that they can be read back, textures
// read their size from the PNG header, and a web request for a local file reads that file.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
    public enum CullMode { Off, Front, Back }
    public enum BlendMode { Zero, One }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum LightProbeUsage { Off, BlendProbes }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode;
        public int anisoLevel;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        internal Color32[] pixels;
        public Texture2D(int w, int h) : this(w, h, TextureFormat.RGBA32, false) { }
        public Texture2D(int w, int h, TextureFormat format, bool mipChain) { Resize(w, h); }
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] p) => pixels = (Color32[])p.Clone();
        /// <summary>
        /// Always clamps out-of-range coordinates and ignores wrapMode, which Unity uses to choose
        /// between clamping and repeating.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }

    public static class ImageConversion
    {
        /// <summary>Reads the size from a PNG's header; the pixels stay blank.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Only PNG data is accepted; JPEG gives false here, though Unity decodes it too.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            tex.Resize(w, h);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = tex, rect = rect };
    }

    public class Shader : Object
    {
        /// <summary>
        /// Returns a new shader for any name, where Unity returns null for one it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public Shader shader;
        public Color color;
        public Texture mainTexture;
        public Vector2 mainTextureScale = Vector2.one;
        public int renderQueue;
        public Material(Shader s) { shader = s; name = s?.name ?? ""; }
        /// <summary>
        /// Copies only shader, colour and main texture, where Unity's copy carries every property.
        /// </summary>
        public Material(Material m) { shader = m.shader; color = m.color; mainTexture = m.mainTexture; }
        /// <summary>
        /// Always true, where Unity answers from the shader's properties.
        /// </summary>
        public bool HasProperty(string p) => true;
        public void SetColor(string p, Color c) { _props[p] = c; if (p == "_Color") color = c; }
        public void SetFloat(string p, float f) => _props[p] = f;
        public void SetInt(string p, int i) => _props[p] = i;
        /// <summary>
        /// Setting "_MainTex" leaves mainTexture unchanged here, unlike Unity, where the two are
        /// the same property.
        /// </summary>
        public void SetTexture(string p, Texture t) => _props[p] = t;
        public void EnableKeyword(string k) { }
        public void DisableKeyword(string k) { }
    }

    public class Mesh : Object
    {
        public IndexFormat indexFormat;
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Color32[] colors32 = new Color32[0];
        public Vector2[] uv = new Vector2[0];
        readonly List<int[]> _sub = new List<int[]>();
        public Bounds bounds { get; set; }
        public int subMeshCount { get => _sub.Count; set { while (_sub.Count < value) _sub.Add(new int[0]); } }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetColors(List<Color32> c) => colors32 = c.ToArray();
        public void SetColors(List<Color> c) => colors32 = c.ConvertAll(x => (Color32)x).ToArray();
        public void SetTriangles(int[] t, int sub) => SetTriangles(new List<int>(t), sub);
        /// <summary>
        /// The channel is ignored and the list always lands in uv, whereas Unity writes the given
        /// channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) => uv = u.ToArray();
        public void SetTriangles(List<int> t, int sub) { subMeshCount = sub + 1; _sub[sub] = t.ToArray(); }
        public int[] GetTriangles(int sub) => _sub[sub];
        /// <summary>
        /// Leaves normals as they are; Unity computes them from the triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (Vector3 v in vertices)
            {
                lo = new Vector3(Mathf.Min(lo.x, v.x), Mathf.Min(lo.y, v.y), Mathf.Min(lo.z, v.z));
                hi = new Vector3(Mathf.Max(hi.x, v.x), Mathf.Max(hi.y, v.y), Mathf.Max(hi.z, v.z));
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
        public void MarkDynamic() { }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }
    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
        /// <summary>
        /// A one-unit box at the position, not the mesh's world bounds as in Unity.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
    }
    public class MeshRenderer : Renderer { public ReflectionProbeUsage reflectionProbeUsage; public LightProbeUsage lightProbeUsage; }
    public class SkinnedMeshRenderer : Renderer { }
    public enum ForceMode { Force, VelocityChange }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
    }
    public class BoxCollider : Collider { public Vector3 center, size = Vector3.one; }
    public class Rigidbody : Component { public float mass = 1f; public bool isKinematic, useGravity = true; public Vector3 velocity;
        /// <summary>
        /// Force mode divides by mass with no time step, so a force of 10 on mass 1 adds 10 to
        /// velocity at once; Unity spreads a force over a physics step.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode mode) => velocity += mode == ForceMode.VelocityChange ? f : f / mass; }

    public class CharacterController : Collider
    {
        public float height = 2f, radius = 0.5f, stepOffset = 0.3f;
        public Vector3 center;
        public bool isGrounded = true;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Any camera found, not only one tagged MainCamera as Unity requires.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
    }

    public static class Physics
    {
        /// <summary>Hits the nearest live collider whose one-unit box the ray passes through.</summary>
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            float best = float.MaxValue;
            dir = dir.normalized;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled) continue;
                Vector3 to = c.transform.position - origin;
                float along = Vector3.Dot(to, dir);
                if (along < 0f || along > maxDistance || along >= best) continue;
                if ((to - dir * along).magnitude > 0.5f) continue;
                best = along;
                hit = new RaycastHit { point = origin + dir * along, normal = -dir, distance = along, collider = c };
            }
            return hit.collider != null;
        }
    }

    public enum AudioType { UNKNOWN, WAV, MPEG }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        internal float[] data;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] d, int offset) { Array.Copy(d, 0, data, offset, Math.Min(d.Length, data.Length - offset)); return true; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, time;
        public bool loop, playOnAwake = true, bypassReverbZones, ignoreListenerPause, ignoreListenerVolume, bypassEffects, mute;
        public int priority = 128;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }
        /// <summary>True while paused by Pause(), until Play() or UnPause().</summary>
        public bool isPaused { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop or Pause because nothing advances time; Unity clears it
        /// when a non-looping clip ends.
        /// </summary>
        public void Play() { isPlaying = clip != null; isPaused = false; time = 0f; }
        public void Stop() { isPlaying = false; isPaused = false; }
        public void Pause() { if (isPlaying) { isPlaying = false; isPaused = true; } }
        public void UnPause() { if (isPaused) { isPlaying = true; isPaused = false; } }
        public void PlayOneShot(AudioClip c) { }
        public void PlayOneShot(AudioClip c, float volumeScale) { }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour { public Color color = Color.white; public bool raycastTarget = true; }
    public class Image : Graphic
    {
        public enum Type { Simple, Filled }
        public enum FillMethod { Horizontal }
        public Sprite sprite;
        public Type type;
        public FillMethod fillMethod;
        public float fillAmount = 1f;
    }
    public class RawImage : Graphic { public Texture texture; public Rect uvRect = new Rect(0, 0, 1, 1); }
    public class Text : Graphic { public string text = ""; public int fontSize = 14; public Font font; public TextAnchor alignment; }
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }
    public class AspectRatioFitter : Behaviour
    {
        public enum AspectMode { None, FitInParent }
        public AspectMode aspectMode;
        public float aspectRatio = 1f;
    }
}

namespace UnityEngine
{
    public enum TextAnchor { MiddleCenter = 4 }
    public class Font : Object { }
    public class Canvas : Behaviour { public RenderMode renderMode; public int sortingOrder; public bool overrideSorting; }
    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot = new Vector2(0.5f, 0.5f), sizeDelta, anchoredPosition, offsetMin, offsetMax;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public struct Scene { public string name; internal bool valid; public bool IsValid() => valid; }
    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        /// <summary>What the game does on entering a level.</summary>
        public static void LoadScene(string name) => sceneLoaded?.Invoke(new Scene { name = name }, LoadSceneMode.Single);
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler { internal AudioClip clip; }
    public class DownloadHandlerAudioClip : DownloadHandler
    {
        public static AudioClip GetContent(UnityWebRequest req) =>
            req.downloadHandler is DownloadHandlerAudioClip d && d.clip != null ? d.clip : throw new InvalidOperationException(req.error ?? "no clip");
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public string url;
        public Result result { get; internal set; }
        public string error { get; internal set; }
        public DownloadHandler downloadHandler { get; internal set; }
        internal AudioType audioType;

        /// <summary>Reads a file:// url. An MPEG file must begin with an ID3 tag or a frame sync.</summary>
        public AsyncOperation SendWebRequest()
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(new Uri(url).LocalPath);
                bool mp3 = bytes.Length >= 3 && ((bytes[0] == 'I' && bytes[1] == 'D' && bytes[2] == '3') || (bytes[0] == 0xFF && (bytes[1] & 0xE0) == 0xE0));
                if (audioType == AudioType.MPEG && !mp3) { result = Result.DataProcessingError; error = "Unable to decode audio"; }
                else
                {
                    result = Result.Success;
                    ((DownloadHandlerAudioClip)downloadHandler).clip = AudioClip.Create(Path.GetFileNameWithoutExtension(url), 44100, 1, 44100, false);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                result = Result.ConnectionError; error = "Cannot read " + url + ": " + e.Message;
            }
            return new AsyncOperation();
        }
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType type) =>
            new UnityWebRequest { url = uri, audioType = type, downloadHandler = new DownloadHandlerAudioClip() };
    }
}
