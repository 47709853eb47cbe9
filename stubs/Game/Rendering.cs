// Stand-in for Unity's rendering and UI types (UnityEngine, UnityEngine.UI, UnityEngine.Rendering,
// Il2CppTMPro). Nothing is drawn: these hold what the mod sets so a reader can see it, textures
// keep their pixels, and particle systems count the particles that are alive.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }
    public enum LightType { Point }
    public enum LightShadows { None }
    public enum LineAlignment { View }
    public enum LineTextureMode { Stretch }
    public enum FogMode { Exponential, ExponentialSquared }
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }
    public enum ParticleSystemRenderMode { Billboard, Stretch }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum HumanBodyBones
    {
        Hips, Spine, Chest, Head, LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftFoot, RightFoot,
        LeftEye, RightEye, LeftIndexDistal, LeftMiddleDistal, RightIndexDistal, RightMiddleDistal,
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();

        /// <summary>The game ships URP and its particle shaders, so every name is found.</summary>
        public static Shader Find(string name)
        {
            // Any name gives a shader here, made on first use and then kept; Unity's Shader.Find
            // returns null for a name it cannot find.
            if (!loaded.TryGetValue(name, out var s) || s == null) loaded[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        public int renderQueue;
        public Texture mainTexture;
        public Color color = Color.white;
        /// <summary>
        /// The shader is ignored here and the Set calls below store nothing, unlike Unity, where
        /// the material uses its shader and keeps each property that is set.
        /// </summary>
        public Material(Shader shader) { }
        public void SetFloat(string n, float v) { }
        public void SetColor(string n, Color v) { }
        public void SetTexture(string n, Texture v) { }
        public void EnableKeyword(string k) { }
    }

    public class Texture : Object
    {
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public int width, height;
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        private byte[] raw;

        /// <summary>
        /// The format and mip chain are ignored in this stub; only the size is kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public void SetPixels(Il2CppStructArray<Color> colors) { pixels = colors.ToArray(); raw = null; }

        /// <summary>RGBA32 data must hold exactly four bytes a pixel.</summary>
        public void LoadRawTextureData(Il2CppStructArray<byte> data)
        {
            if (data.Length != width * height * 4) throw new ArgumentException("raw texture data of " + data.Length + " bytes does not fill " + width + " x " + height + " RGBA32 pixels");
            raw = data.ToArray();
            pixels = null;
        }

        /// <summary>
        /// Empty here: Unity uploads the pixels to the GPU, while this stub only keeps them.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Sprite : Object
    {
        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            // Every argument is ignored and the sprite holds no texture or rect, unlike Unity's
            // Sprite.Create.
            return new Sprite();
        }

        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return Create(tex, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, new Vector4(0, 0, 0, 0));
        }
    }

    public class AnimationCurve
    {
        /// <summary>
        /// Stores no key, unlike Unity, where AddKey adds the key and returns its index.
        /// </summary>
        public void AddKey(float time, float value) { }
    }

    public struct GradientColorKey
    {
        public GradientColorKey(Color color, float time) { }
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { }
    }

    public class Gradient
    {
        /// <summary>
        /// The keys are dropped in this stub; Unity's Gradient keeps them.
        /// </summary>
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { }
    }

    public static class RenderSettings
    {
        public static bool fog;
        public static Color fogColor = new Color(0.5f, 0.5f, 0.5f);
        public static float fogDensity = 0.01f;
        public static FogMode fogMode = FogMode.ExponentialSquared;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];
        public bool loop, useWorldSpace = true;
        public LineAlignment alignment;
        public LineTextureMode textureMode;
        public int numCapVertices, numCornerVertices;
        public float widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;

        public int positionCount { get { return points.Length; } set { Array.Resize(ref points, value); } }
        public void SetPosition(int i, Vector3 p) { points[i] = p; }
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time, minVertexDistance, widthMultiplier = 1f;
        public AnimationCurve widthCurve;
        public Gradient colorGradient;
        public LineAlignment alignment;
        public bool emitting = true;
        public int numCapVertices;
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float range = 10f, intensity = 1f;
        public LightShadows shadows;
        public Color color = Color.white;
    }

    public sealed class Animator : Behaviour
    {
        public bool isHuman;
        public readonly Dictionary<HumanBodyBones, Transform> bones = new Dictionary<HumanBodyBones, Transform>();
        public Transform GetBoneTransform(HumanBodyBones b) { return bones.TryGetValue(b, out var t) ? t : null; }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        internal override bool NeedsRect => true;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true;
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float velocityScale, lengthScale = 2f, maxParticleSize = 0.5f;
    }

    public sealed class ParticleSystem : Component
    {
        /// <summary>The time each living particle dies at.</summary>
        private readonly List<float> deaths = new List<float>();
        private bool loop, playOnAwake, emissionOn = true, colorOn, sizeOn;
        private int maxParticles = 1000;
        private ParticleSystemSimulationSpace space;
        private MinMaxCurve startLifetime, startSpeed, startSize, gravityModifier, startRotation, size;
        private MinMaxGradient color;

        internal override void OnAdded() { gameObject.AddComponent<ParticleSystemRenderer>(); }

        public int particleCount
        {
            get { deaths.RemoveAll(d => d <= Time.time); return deaths.Count; }
        }

        public void Emit(EmitParams p, int count)
        {
            for (int i = 0; i < count && particleCount < maxParticles; i++) deaths.Add(Time.time + p.startLifetime);
        }

        /// <summary>
        /// Empty here, so only Emit makes particles; in Unity, Play starts the system emitting by
        /// its emission settings.
        /// </summary>
        public void Play() { }

        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior)
        {
            deaths.Clear();
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        public struct EmitParams
        {
            public Vector3 position, velocity;
            public float startSize, startLifetime;
            public Color32 startColor;
            public bool applyShapeToPosition;
        }

        public struct MinMaxCurve
        {
            /// <summary>
            /// The values are dropped, so a curve read back from the main module holds nothing,
            /// unlike Unity's MinMaxCurve, which keeps its constants and curve.
            /// </summary>
            public MinMaxCurve(float v) { }
            public MinMaxCurve(float min, float max) { }
            public MinMaxCurve(float multiplier, AnimationCurve c) { }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Gradient g) { }
        }

        // The modules are views: what is set on them is set on their system.
        public struct MainModule
        {
            private readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public bool loop { get { return ps.loop; } set { ps.loop = value; } }
            public bool playOnAwake { get { return ps.playOnAwake; } set { ps.playOnAwake = value; } }
            public int maxParticles { get { return ps.maxParticles; } set { ps.maxParticles = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return ps.space; } set { ps.space = value; } }
            public MinMaxCurve startLifetime { get { return ps.startLifetime; } set { ps.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return ps.startSpeed; } set { ps.startSpeed = value; } }
            public MinMaxCurve startSize { get { return ps.startSize; } set { ps.startSize = value; } }
            public MinMaxCurve gravityModifier { get { return ps.gravityModifier; } set { ps.gravityModifier = value; } }
            public MinMaxCurve startRotation { get { return ps.startRotation; } set { ps.startRotation = value; } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get { return ps.emissionOn; } set { ps.emissionOn = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get { return ps.colorOn; } set { ps.colorOn = value; } }
            public MinMaxGradient color { get { return ps.color; } set { ps.color = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get { return ps.sizeOn; } set { ps.sizeOn = value; } }
            public MinMaxCurve size { get { return ps.size; } set { ps.size = value; } }
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
        internal override bool NeedsRect => true;
    }

    public sealed class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled }
        public Sprite sprite;
        public Type type;
        public float pixelsPerUnitMultiplier = 1f;
        public bool preserveAspect;
    }
}

namespace Il2CppTMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Left, Center, Right, MidlineLeft, MidlineRight }
    public enum FontStyles { Normal, Bold }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : Object { }

    public static class TMP_Settings
    {
        private static TMP_FontAsset font;

        /// <summary>The font the game's TextMeshPro settings name.</summary>
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (font == null) font = new TMP_FontAsset { name = "LiberationSans SDF" };
                return font;
            }
        }
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public TMP_FontAsset font;
        public string text = "";
        public float fontSize = 36f, characterSpacing;
        public TextAlignmentOptions alignment;
        public FontStyles fontStyle;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;
    }

    public sealed class TextMeshPro : TMP_Text { }

    public sealed class TextMeshProUGUI : TMP_Text { }
}
