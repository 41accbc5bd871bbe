// Stand-in for the engine's rendering types. Nothing is drawn: shaders, materials, textures and
// renderers only hold the values they are given, so the host can read what would be drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, Shader.Find here never returns null: any name gives a new Shader of that name.
    /// Texture2D.Apply here uploads nothing, where Unity sends the texture's pixel changes to the
    /// GPU.
    /// </summary>
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    public class Texture : Object { }

    public class Sprite : Object { }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture2D : Texture
    {
        public int width, height;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public Color32[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Material : Object
    {
        public Shader shader;
        public Texture mainTexture { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; mainTexture = source.mainTexture; name = source.name; }
    }

    public enum LineTextureMode { Stretch, Tile }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        /// <summary>Set by the host for meshes (the engine computes it from the mesh).</summary>
        public Bounds bounds { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        public int positionCount { get => _positions.Length; set => System.Array.Resize(ref _positions, value); }
        public bool useWorldSpace { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public Vector2 textureScale { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
    }

    public static class Application
    {
        /// <summary>The root folder the host sets: the loader's config and the game's saves are under it.</summary>
        public static string persistentDataPath { get; set; } = System.IO.Directory.GetCurrentDirectory();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
