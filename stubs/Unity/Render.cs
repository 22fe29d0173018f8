// Stand-in for the Unity engine's rendering, audio, animation and physics modules, plus Core RP (UnityEngine.Rendering) and HDRP volume types.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera = 0, ForceNoMotion = 2 }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        /// <summary>
        /// An unknown name gives a new shader here, cached by name, whereas Unity returns null for
        /// a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!found.TryGetValue(name, out Shader s) || s == null) found[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }

        /// <summary>Stand-in: the image file bytes last loaded.</summary>
        public byte[] LoadedData { get; private set; }

        // Reads the size from a PNG's IHDR chunk and keeps the bytes.
        public bool LoadImage(byte[] data)
        {
            // Only PNG is accepted here and no pixels are decoded, whereas Unity also loads JPG
            // images.
            byte[] sig = { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            width = BigEndian(data, 16);
            height = BigEndian(data, 20);
            LoadedData = data;
            return true;
        }

        private static int BigEndian(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// rect, pivot and pixelsPerUnit are ignored here, whereas Unity's sprite uses them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite { texture = texture };
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;

        // What the mesh is given is held; one submesh and the first UV channel are all the plug-in makes.
        public Vector3[] normals { get; private set; } = new Vector3[0];
        public Vector2[] uv { get; private set; } = new Vector2[0];
        public int[] triangles { get; private set; } = new int[0];

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }

        /// <summary>
        /// The submesh index is ignored here, so each call replaces the one triangle list, whereas
        /// Unity keeps a list per submesh.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => this.triangles = triangles.ToArray();

        /// <summary>
        /// Does nothing here, whereas Unity computes normals from the triangles.
        /// </summary>
        public void RecalculateNormals() { }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds();
            b.SetMinMax(min, max);
            bounds = b;
        }
    }

    public class Material : Object
    {
        // Properties every shader the code uses declares.
        private static readonly HashSet<string> declared = new HashSet<string> { "_BaseColorMap", "_BaseColor", "_MainTex", "_Color" };
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in source.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in source.textures) textures[kv.Key] = kv.Value;
        }

        public Shader shader { get; }

        /// <summary>
        /// Answers from a fixed name set plus the values set on this material, whereas Unity
        /// answers from the shader.
        /// </summary>
        public bool HasProperty(string name)
            => declared.Contains(name) || colors.ContainsKey(name) || floats.ContainsKey(name) || textures.ContainsKey(name);

        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;

        /// <summary>
        /// Keywords are ignored here, whereas Unity turns on the matching shader variant.
        /// </summary>
        public void EnableKeyword(string keyword) { }
    }

    public class AudioClip : Object
    {
        private float[] data;

        public int channels { get; private set; }

        /// <summary>
        /// frequency and stream are not kept here, whereas Unity uses them for the clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, channels = channels, data = new float[lengthSamples * channels] };

        // Offsets count sample frames (one value per channel each).
        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels, n = Math.Min(data.Length, this.data.Length - at);
            if (n < 0) return false;
            Array.Copy(data, 0, this.data, at, n);
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels, n = Math.Min(data.Length, this.data.Length - at);
            if (n < 0) return false;
            Array.Copy(this.data, at, data, 0, n);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>Stand-in: every clip played through PlayOneShot, in order.</summary>
        public List<AudioClip> played = new List<AudioClip>();

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip != null) played.Add(clip);
        }

        public void Stop() { }
    }

    public class AudioLowPassFilter : Behaviour { }

    public class Light : Behaviour { }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Fixed at 60 with no setter, whereas Unity's fieldOfView can be set.
        /// </summary>
        public float fieldOfView { get; } = 60f;

        /// <summary>Stand-in driver: raises beginCameraRendering then endCameraRendering for this camera.</summary>
        public void Render() => RenderPipelineManager.Render(this);
    }

    public class Animator : Behaviour
    {
        // Triggers are bool parameters that stay set until a transition uses them.
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out bool b) && b;
        public void SetTrigger(string name) => bools[name] = true;
    }

    public class Renderer : Component
    {
        private Material[] shared = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set => shared = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set => sharedMaterials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class CharacterController : Collider
    {
        /// <summary>
        /// Always zero here, whereas Unity reports the controller's current movement.
        /// </summary>
        public Vector3 velocity { get; }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Read-only and taken from the transform, whereas Unity's Rigidbody.position can be set.
        /// </summary>
        public Vector3 position => transform.position;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
    }

    public struct LayerMask
    {
        private static readonly string[] names = Names();

        private static string[] Names()
        {
            var n = new string[32];
            n[0] = "Default"; n[1] = "TransparentFX"; n[2] = "Ignore Raycast"; n[3] = "Player"; n[4] = "Water"; n[5] = "UI";
            n[6] = "Props"; n[9] = "InteractableObject"; n[20] = "PlayerRagdoll";
            return n;
        }

        /// <summary>
        /// Names come from a fixed table here, whereas Unity reads the project's layer settings.
        /// </summary>
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        // Against active, enabled BoxColliders only; a ray that starts inside a box does not hit it (as in Unity).
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default;
            float best = maxDistance;
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                Transform t = box.transform;
                Vector3 o = t.InverseTransformPoint(ray.origin) - box.center;
                Vector3 d = t.InverseTransformVector(ray.direction);
                Vector3 h = box.size * 0.5f;
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                if (!Slab(o.x, d.x, h.x, ref near, ref far) || !Slab(o.y, d.y, h.y, ref near, ref far) || !Slab(o.z, d.z, h.z, ref near, ref far))
                    continue;
                if (near < 0f || near > best) continue;
                best = near;
                hitInfo = new RaycastHit { collider = box };
            }
            return hitInfo.collider != null;
        }

        private static bool Slab(float o, float d, float h, ref float near, ref float far)
        {
            if (Math.Abs(d) < 1e-12f) return o >= -h && o <= h;
            float a = (-h - o) / d, b = (h - o) / d;
            if (a > b) { float s = a; a = b; b = s; }
            near = Math.Max(near, a);
            far = Math.Min(far, b);
            return near <= far;
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public enum ShadowCastingMode { Off = 0, On = 1 }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void Render(Camera camera)
        {
            beginCameraRendering?.Invoke(default, camera);
            endCameraRendering?.Invoke(default, camera);
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public class VolumeParameter<T>
    {
        /// <summary>
        /// Ignores the value, whereas Unity's Override stores it and marks the parameter as
        /// overridden.
        /// </summary>
        public void Override(T x) { }
    }

    public class MinFloatParameter : VolumeParameter<float>
    {
        public MinFloatParameter(float value, float min) { }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public bool Has<T>() where T : VolumeComponent => components.Exists(c => c is T);

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
            T c = ScriptableObject.CreateInstance<T>();
            components.Add(c);
            return c;
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum DepthOfFieldMode { Off = 0, Manual = 2 }

    public sealed class DepthOfFieldModeParameter : VolumeParameter<DepthOfFieldMode>
    {
        public DepthOfFieldModeParameter(DepthOfFieldMode value) { }
    }

    public sealed class DepthOfField : VolumeComponent
    {
        public DepthOfFieldModeParameter focusMode = new DepthOfFieldModeParameter(DepthOfFieldMode.Off);
        public MinFloatParameter nearFocusStart = new MinFloatParameter(0f, 0f);
        public MinFloatParameter nearFocusEnd = new MinFloatParameter(4f, 0f);
    }
}
