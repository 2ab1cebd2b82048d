// A plain stand-in for Unity's engine rendering types (Camera, Renderer, MeshRenderer, MeshFilter,
// Mesh, Material, Shader, Texture2D, ImageConversion, Resources), written from the plug-in's
// callers. Nothing is drawn; each type keeps and computes the state it is given.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32
    }

    public enum TextureWrapMode
    {
        Clamp
    }

    public enum FilterMode
    {
        Bilinear
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first live, active and enabled camera whose GameObject is tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindAll<Camera>())
                {
                    if (c.isActiveAndEnabled && c.tag == "MainCamera") { return c; }
                }
                return null;
            }
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, including inactive and persistent ones.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.FindAll<T>(); }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Triangles over vertices, with uv, normals and bounds.</summary>
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private int[] _triangles = new int[0];

        public Vector3[] vertices
        {
            set
            {
                _vertices = (Vector3[])value.Clone();
                if (_normals.Length != _vertices.Length) { _normals = new Vector3[0]; }
                RecalculateBounds();
            }
        }

        public Vector2[] uv
        {
            set
            {
                if (value.Length != 0 && value.Length != _vertices.Length)
                {
                    throw new ArgumentException("Mesh.uv has " + value.Length + " entries for " + _vertices.Length + " vertices");
                }
                _uv = (Vector2[])value.Clone();
            }
        }

        /// <summary>Index triples; every index must name a vertex.</summary>
        public int[] triangles
        {
            set
            {
                if (value.Length % 3 != 0) { throw new ArgumentException("Mesh.triangles length must be a multiple of 3"); }
                foreach (int i in value)
                {
                    if (i < 0 || i >= _vertices.Length) { throw new ArgumentException("Mesh.triangles index " + i + " is out of range"); }
                }
                _triangles = (int[])value.Clone();
            }
        }

        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) { b.Encapsulate(v); }
            bounds = b;
        }

        /// <summary>Each vertex gets the area-weighted sum of its triangles' normals (clockwise is the front).</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[_vertices.Length];
            for (int t = 0; t + 2 < _triangles.Length; t += 3)
            {
                int a = _triangles[t], b = _triangles[t + 1], c = _triangles[t + 2];
                Vector3 n = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                sums[a] += n;
                sums[b] += n;
                sums[c] += n;
            }
            for (int i = 0; i < sums.Length; i++) { sums[i] = sums[i].normalized; }
            _normals = sums;
        }
    }

    /// <summary>A shader: its name and the properties (with their kinds) its materials may set.</summary>
    public sealed class Shader : Object
    {
        internal enum Kind { Texture, Color, Float }

        // The built-in shaders this stand-in knows, with the properties each declares.
        private static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]>
        {
            { "Universal Render Pipeline/Particles/Unlit", new[] { "T_BaseMap", "C_BaseColor", "F_Cull", "F_Surface", "F_SrcBlend", "F_DstBlend", "F_ZWrite" } },
            { "Universal Render Pipeline/Unlit", new[] { "T_BaseMap", "C_BaseColor", "F_Cull", "F_Surface", "F_SrcBlend", "F_DstBlend", "F_ZWrite" } },
            { "Particles/Standard Unlit", new[] { "T_MainTex", "C_Color", "F_Cull", "F_SrcBlend", "F_DstBlend", "F_ZWrite" } },
            { "Unlit/Texture", new[] { "T_MainTex" } },
            { "Sprites/Default", new[] { "T_MainTex", "C_Color" } }
        };

        // The shaders loaded so far, by name.
        internal static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();

        internal readonly Dictionary<string, Kind> properties = new Dictionary<string, Kind>();

        private Shader(string name, string[] declared)
        {
            this.name = name;
            foreach (string p in declared)
            {
                properties[p.Substring(1)] = p[0] == 'T' ? Kind.Texture : p[0] == 'C' ? Kind.Color : Kind.Float;
            }
        }

        /// <summary>The named built-in shader, loading it on first use; null for a name it does not know.</summary>
        public static Shader Find(string name)
        {
            if (name == null) { return null; }
            if (Loaded.TryGetValue(name, out Shader shader) && shader != null) { return shader; }
            if (!BuiltIn.TryGetValue(name, out string[] declared)) { return null; }
            shader = new Shader(name, declared);
            Loaded[name] = shader;
            return shader;
        }
    }

    /// <summary>Property values on a shader. Only properties the shader declares take values.</summary>
    public sealed class Material : Object
    {
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            foreach (KeyValuePair<string, Shader.Kind> p in shader.properties)
            {
                if (p.Value == Shader.Kind.Color) { _colors[p.Key] = Color.white; }
                else if (p.Value == Shader.Kind.Float) { _floats[p.Key] = 0f; }
            }
        }

        public Shader shader { get; }
        public int renderQueue { get; set; } = 2000;

        /// <summary>The main colour: _BaseColor or _Color, whichever the shader declares.</summary>
        public Color color
        {
            get { return GetColor(HasProperty("_BaseColor") ? "_BaseColor" : "_Color"); }
            set { SetColor(HasProperty("_BaseColor") ? "_BaseColor" : "_Color", value); }
        }

        public bool HasProperty(string name) { return shader.properties.ContainsKey(name); }

        private bool Declares(string name, Shader.Kind kind)
        {
            return shader.properties.TryGetValue(name, out Shader.Kind k) && k == kind;
        }

        public void SetTexture(string name, Texture value)
        {
            if (Declares(name, Shader.Kind.Texture)) { _textures[name] = value; }
        }

        public void SetColor(string name, Color value)
        {
            if (Declares(name, Shader.Kind.Color)) { _colors[name] = value; }
        }

        public Color GetColor(string name) { return _colors.TryGetValue(name, out Color c) ? c : default; }

        public void SetFloat(string name, float value)
        {
            if (Declares(name, Shader.Kind.Float)) { _floats[name] = value; }
        }

        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { _keywords.Remove(keyword); }
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    /// <summary>A texture with a pixel buffer; Apply hands the set pixels on as the texture's content.</summary>
    public sealed class Texture2D : Texture
    {
        internal Color[] pixels;
        internal Color[] applied;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) { throw new ArgumentException("Texture size must be positive"); }
            format = textureFormat;
            Resize(width, height);
        }

        public TextureFormat format { get; internal set; }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }

        /// <summary>Sets every pixel, row by row from the bottom; needs exactly width × height colours.</summary>
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
            {
                throw new ArgumentException("SetPixels needs " + pixels.Length + " colours");
            }
            Array.Copy(colors, pixels, colors.Length);
        }

        public void Apply() { applied = (Color[])pixels.Clone(); }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>
        /// Takes a PNG's size from its IHDR header and resizes the texture to it (the pixels are
        /// not decoded: they stay clear). False, leaving the texture as it was, for bytes that are no PNG.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length < 24) { return false; }
            for (int i = 0; i < PngSignature.Length; i++)
            {
                if (data[i] != PngSignature[i]) { return false; }
            }
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') { return false; }
            int w = BigEndian(data, 16), h = BigEndian(data, 20);
            if (w <= 0 || h <= 0) { return false; }
            tex.Resize(w, h);
            tex.format = TextureFormat.RGBA32;
            tex.Apply();
            return true;
        }

        private static int BigEndian(byte[] d, int at) { return (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3]; }
    }
}
