// Stand-in for the Unity engine's meshes, materials and textures (UnityEngine.dll): they hold their data,
// nothing is drawn; a material's properties are the slots set on it. Only what this project uses.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        /// <summary>
        /// These fields hand out the same array each time, unlike Unity's properties, which return
        /// copies.
        /// </summary>
        public Vector3[] vertices;
        public Vector3[] normals;
        public Vector2[] uv;
        public int[] triangles;
        public Bounds bounds;

        public void RecalculateBounds()
        {
            bounds = new Bounds(vertices[0], Vector3.zero);
            foreach (var vertex in vertices)
                bounds.Encapsulate(vertex);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Every name gives a new Shader and never null, unlike Unity, which returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Texture2D> textures;
        private readonly Dictionary<string, Color> colors;
        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
            textures = new Dictionary<string, Texture2D>();
            colors = new Dictionary<string, Color>();
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            textures = new Dictionary<string, Texture2D>(source.textures);
            colors = new Dictionary<string, Color>(source.colors);
        }

        public string[] GetTexturePropertyNames() => textures.Keys.ToArray();

        public void SetTexture(string name, Texture2D value) => textures[name] = value;

        /// <summary>
        /// A name that was never set throws KeyNotFoundException here, unlike Unity, which returns
        /// null.
        /// </summary>
        public Texture2D GetTexture(string name) => textures[name];

        public bool HasProperty(string name) => textures.ContainsKey(name) || colors.ContainsKey(name);

        public void SetColor(string name, Color value) => colors[name] = value;

        public Color GetColor(string name) => colors[name];

        // Keywords only select shader variants for the renderer, which is not here.
        public void DisableKeyword(string keyword)
        {
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum FilterMode
    {
        Point,
    }

    public enum TextureWrapMode
    {
        Clamp = 1,
    }

    public sealed class Texture2D : Object
    {
        private readonly Color[] pixels;
        public readonly int width;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        public Color GetPixel(int x, int y) => pixels[y * width + x];

        // Uploads to the graphics card in Unity; there is none here.
        public void Apply()
        {
        }
    }
}
