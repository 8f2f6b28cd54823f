// Stand-in for the Unity engine's rendering types (renderers, meshes, materials, shaders, textures,
// lights, cameras, animators, particle systems). Not Unity: they hold their values; nothing is drawn.
// See README.md.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Bounds bounds;

        // Nothing is lit here, so normals and tangents are not kept.
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class Shader : Object
    {
        // Unity's built-in shaders that the mod asks for, with the properties they have.
        private static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_BumpMap", "_BumpScale", "_Glossiness", "_Metallic" },
            ["Legacy Shaders/Bumped Diffuse"] = new[] { "_Color", "_MainTex", "_BumpMap" },
            ["Legacy Shaders/Diffuse"] = new[] { "_Color", "_MainTex" },
            ["Unlit/Texture"] = new[] { "_MainTex" },
            ["Particles/Standard Unlit"] = new[] { "_Color", "_MainTex" },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
        };

        internal string[] properties;

        /// <summary>
        /// Always true here, while in Unity it depends on whether the graphics hardware can run the
        /// shader.
        /// </summary>
        public bool isSupported => true;

        /// <summary>
        /// Each call makes a new Shader object, while Unity returns the same loaded shader, so
        /// comparing two results by reference differs.
        /// </summary>
        public static Shader Find(string name) =>
            BuiltIn.TryGetValue(name, out string[] properties) ? new Shader { name = name, properties = properties } : null;
    }

    public class Material : Object
    {
        public Shader shader;
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => Array.IndexOf(shader.properties, name) >= 0;
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public Texture GetTexture(string name) => _values.TryGetValue(name, out object v) ? v as Texture : null;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapModeU, wrapModeV;
        public FilterMode filterMode;
        public int anisoLevel;
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// textureFormat, mipChain and linear are ignored and no pixel storage is made; only the
        /// size is kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Takes the size from a PNG's header; false for bytes that are not a PNG.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // JPEG data gives false here, though Unity's LoadImage decodes JPEG as well as PNG; no
            // pixels are read, only the header's width and height.
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(PngSignature)) return false;
            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16, 4));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20, 4));
            return true;
        }
    }

    public enum LightType { Spot, Directional, Point }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = new Color(1f, 1f, 1f);
        public float intensity = 1f;
        public float range = 10f;
    }

    public class Camera : Behaviour { }

    public class Animator : Behaviour { }

    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        internal float duration = 5f, gravityModifier, shapeRadius = 1f;
        internal bool loop = true, emissionEnabled = true;
        internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f;
        internal MinMaxGradient startColor;
        internal Burst[] bursts = new Burst[0];
        internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;

        public bool isPlaying { get; private set; }
        public MainModule main => new MainModule { ps = this };
        public EmissionModule emission => new EmissionModule { ps = this };
        public ShapeModule shape => new ShapeModule { ps = this };

        /// <summary>
        /// Only sets the flag: no particles are emitted, and isPlaying stays true, while a
        /// non-looping Unity system stops playing once it has finished.
        /// </summary>
        public void Play() { isPlaying = true; }

        public struct MainModule
        {
            internal ParticleSystem ps;
            public float duration { get => ps.duration; set => ps.duration = value; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public float gravityModifier { get => ps.gravityModifier; set => ps.gravityModifier = value; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.emissionEnabled; set => ps.emissionEnabled = value; }
            public void SetBursts(Burst[] bursts) { ps.bursts = (Burst[])bursts.Clone(); }
            public Burst GetBurst(int index) => ps.bursts[index];
        }

        public struct ShapeModule
        {
            internal ParticleSystem ps;
            public ParticleSystemShapeType shapeType { get => ps.shapeType; set => ps.shapeType = value; }
            public float radius { get => ps.shapeRadius; set => ps.shapeRadius = value; }
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
        }

        public struct Burst
        {
            public float time;
            public short count;
            public Burst(float _time, short _count) { time = _time; count = _count; }
        }
    }
}
