// Stand-in for the Unity engine's rendering side: materials, shaders, textures, renderers,
// particles, lights, cameras, the animator, UI images and text, and the navmesh surface. They hold
// what is set; nothing is drawn. Renderer.bounds is real: the local mesh box through the world
// transform. Animator.CrossFadeInFixedTime records the state it was asked for (CurrentState).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Stands in for the engine's render, particle, light, camera, UI and navmesh types. These are
    /// mostly plain settable properties, so game code can assign a look and tests can read it back.
    /// A Renderer hands out material copies on first use. LoadImage fills in only a texture's size.
    /// </summary>
    public enum PrimitiveType
    {
        Sphere,
        Cylinder,
        Cube
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public enum TextureWrapMode
    {
        Clamp
    }

    public enum FogMode
    {
        Linear
    }

    public enum CameraClearFlags
    {
        SolidColor
    }

    public enum LightType
    {
        Directional,
        Point
    }

    public enum MaterialGlobalIlluminationFlags
    {
        RealtimeEmissive
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>
        {
            ["Standard"] = new Shader("Standard", "_Color", "_MainTex", "_EmissionColor", "_EmissionMap", "_Glossiness", "_Metallic"),
            ["Particles/Standard Unlit"] = new Shader("Particles/Standard Unlit", "_Color", "_MainTex", "_EmissionColor"),
        };

        internal readonly HashSet<string> Properties;

        internal Shader(string name, params string[] properties)
        {
            this.name = name;
            Properties = new HashSet<string>(properties);
        }

        /// <summary>The built-in shaders by name; null for any other.</summary>
        public static Shader Find(string name) => Known.TryGetValue(name, out Shader shader) ? shader : null;
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain arguments are ignored and no pixel storage is made, whereas
        /// Unity allocates a texture in the given format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            Resize(width, height);
        }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's size into the texture; false for anything that is not a PNG.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature) || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
            {
                return false;
            }

            tex.Resize(ReadBigEndian(data, 16), ReadBigEndian(data, 20));
            return true;
        }

        private static int ReadBigEndian(byte[] data, int offset) => data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Only the texture is kept, and rect, pivot and pixelsPerUnit are dropped, whereas Unity's
        /// sprite keeps them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture };
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "Material";
            if (HasProperty("_Color"))
            {
                color = Color.white;
            }
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (KeyValuePair<string, object> pair in source._values)
            {
                _values[pair.Key] = pair.Value;
            }

            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public bool HasProperty(string property) => shader != null && shader.Properties.Contains(property);
        /// <summary>
        /// Does nothing in this stub, whereas Unity turns the shader keyword on for the material.
        /// </summary>
        public void EnableKeyword(string keyword)
        {
        }

        public void SetColor(string property, Color value) => _values[property] = value;
        public Color GetColor(string property) => _values.TryGetValue(property, out object v) ? (Color)v : new Color(0f, 0f, 0f, 0f);
        public void SetFloat(string property, float value) => _values[property] = value;
        public void SetTexture(string property, Texture value) => _values[property] = value;
        public Texture GetTexture(string property) => _values.TryGetValue(property, out object v) ? (Texture)v : null;
    }

    public class Renderer : Component
    {
        private Material[] _shared = new Material[0];
        [NonCopied] private Material[] _instances;

        /// <summary>The mesh's box in the object's own space.</summary>
        public Bounds localBounds { get; set; }

        public Material sharedMaterial
        {
            get => _shared.Length > 0 ? _shared[0] : null;
            set => sharedMaterials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_shared.Clone();
            set
            {
                _shared = (Material[])value.Clone();
                _instances = null;
            }
        }

        /// <summary>This renderer's own copies of its materials, made on first use.</summary>
        public Material[] materials
        {
            get
            {
                if (_instances == null)
                {
                    // The copies keep the source's name, unlike Unity, which adds " (Instance)" to
                    // an instantiated material's name.
                    _instances = _shared.Select(m => m == null ? null : new Material(m)).ToArray();
                    _shared = (Material[])_instances.Clone();
                }

                return (Material[])_instances.Clone();
            }
        }

        public Material material
        {
            get => materials.FirstOrDefault();
            set => sharedMaterial = value;
        }

        /// <summary>The world box around the local mesh box through the object's transform.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Vector3 e = local.extents;
                Bounds result = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    result.Encapsulate(transform.TransformPoint(local.center + corner));
                }

                return result;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen { get; set; }
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class AnimationCurve
    {
        /// <summary>
        /// Returns a curve with no keys, whereas Unity's Linear makes two keys from the given times
        /// and values.
        /// </summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve();
    }

    public struct GradientColorKey
    {
        public GradientColorKey(Color color, float time)
        {
        }
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time)
        {
        }
    }

    public sealed class Gradient
    {
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
        }
    }

    public enum ParticleSystemSimulationSpace
    {
        World
    }

    public enum ParticleSystemShapeType
    {
        Sphere,
        Cone,
        Circle
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public sealed class ParticleSystem : Component
    {
        [NonCopied] private bool _emitting = true;

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();

        public bool isEmitting => _emitting && gameObject.activeInHierarchy;

        public void Play(bool withChildren = true) => _emitting = true;

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => _emitting = false;

        /// <summary>
        /// None of the constructors store their arguments, so every curve holds nothing, whereas
        /// Unity keeps the constant, range or curve.
        /// </summary>
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
            }

            public MinMaxCurve(float min, float max)
            {
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color min, Color max)
            {
            }

            public MinMaxGradient(Gradient gradient)
            {
            }
        }

        public struct Burst
        {
            public Burst(float time, short count)
            {
            }
        }

        public sealed class MainModule
        {
            public bool loop { get; set; }
            public bool playOnAwake { get; set; }
            public float duration { get; set; }
            public MinMaxCurve startLifetime { get; set; }
            public MinMaxCurve startSpeed { get; set; }
            public MinMaxCurve startSize { get; set; }
            public MinMaxGradient startColor { get; set; }
            public int maxParticles { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
        }

        public sealed class EmissionModule
        {
            public MinMaxCurve rateOverTime { get; set; }

            public void SetBursts(Burst[] bursts)
            {
            }
        }

        public sealed class ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; }
            public float radius { get; set; }
            public float angle { get; set; }
            public Vector3 rotation { get; set; }
        }

        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public sealed class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; }
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; }
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float intensity { get; set; }
        public float range { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public float farClipPlane { get; set; }

        /// <summary>The first active camera tagged MainCamera.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; }
        public static Color fogColor { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; }
        public static Color ambientLight { get; set; }
        public static Rendering.AmbientMode ambientMode { get; set; }
    }

    public sealed class Animator : Behaviour
    {
        public float speed { get; set; }

        /// <summary>The state the last cross-fade asked for.</summary>
        public string CurrentState { get; private set; } = "";

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) => CurrentState = stateName;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode
    {
        Trilight,
        Flat
    }
}

namespace UnityEngine.UI
{
    public sealed class Image : Behaviour
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; }
        public bool preserveAspect { get; set; }
        public bool raycastTarget { get; set; }
    }
}

namespace TMPro
{
    using UnityEngine;

    public sealed class TextMeshProUGUI : Behaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshCollectGeometry
    {
        PhysicsColliders
    }
}

namespace Unity.AI.Navigation
{
    using UnityEngine;

    public enum CollectObjects
    {
        All
    }

    public sealed class NavMeshSurface : Behaviour
    {
        public CollectObjects collectObjects { get; set; }
        public UnityEngine.AI.NavMeshCollectGeometry useGeometry { get; set; }
        public LayerMask layerMask { get; set; }
        public int defaultArea { get; set; }

        /// <summary>
        /// Builds nothing, whereas Unity bakes navmesh data from the collected geometry.
        /// </summary>
        public void BuildNavMesh()
        {
        }
    }
}
