// Stand-in for UnityEngine's rendering types (the Unity engine is not on these machines): only what Clans calls.
// Nothing is drawn here: textures hold their pixels, materials their properties, GPU calls do nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Clamp = 1
    }

    public enum FilterMode
    {
        Trilinear = 2
    }

    public enum ColorSpace
    {
        Linear = 1
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum RenderTextureReadWrite
    {
        Linear = 1,
        sRGB = 2
    }

    public static class QualitySettings
    {
        /// <summary>
        /// This is fixed at Linear here; in Unity it reports the project's colour space setting,
        /// which may be Gamma.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D s_white;
        private Color32[] m_pixels;

        /// <summary>
        /// The format, mip chain and linear flag are ignored, and the texture holds one
        /// uncompressed colour per pixel, starting as transparent black; Unity sets up the
        /// texture's storage from these arguments.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null)
                {
                    s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false, false) { name = "UnityWhite" };
                    s_white.SetPixels32(Array.ConvertAll(s_white.m_pixels, _ => (Color32)Color.white));
                }
                return s_white;
            }
        }

        private void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                m_pixels[y * width + x] = color;
            }
        }

        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();

        public void SetPixels32(Color32[] colors) => m_pixels = (Color32[])colors.Clone();

        // Uploads to the GPU in Unity: nothing to do here.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        /// <summary>
        /// This does nothing here, so the pixels stay as they were; Unity compresses the texture to
        /// a GPU format.
        /// </summary>
        public void Compress(bool highQuality)
        {
        }

        // Copies from RenderTexture.active; the stand-in's render textures are never drawn on, so they read clear.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    SetPixel(destX + x, destY + y, Color.clear);
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture { width = width, height = height };

        public static void ReleaseTemporary(RenderTexture temp)
        {
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Both overloads do nothing here, so the destination is never written; Unity copies the
        /// source into it on the GPU.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
        }

        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
        }
    }

    // Immediate-mode drawing: there is no GPU here, so these do nothing.
    public static class GL
    {
        public const int TRIANGLES = 4;
        public const int QUADS = 7;

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
        }

        public static void PushMatrix()
        {
        }

        public static void PopMatrix()
        {
        }

        public static void LoadOrtho()
        {
        }

        public static void Begin(int mode)
        {
        }

        public static void End()
        {
        }

        public static void Color(Color c)
        {
        }

        public static void TexCoord2(float x, float y)
        {
        }

        public static void Vertex3(float x, float y, float z)
        {
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();

        internal Material()
        {
        }

        public Material(Material source)
        {
            color = source.color;
            name = source.name;
            m_textures = new Dictionary<string, Texture>(source.m_textures);
        }

        public Color color { get; set; } = Color.white;

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        /// <summary>
        /// This is true only for texture names set on this material; Unity answers from the
        /// shader's properties, including colour ones.
        /// </summary>
        public bool HasProperty(string name) => m_textures.ContainsKey(name);

        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out Texture t) ? t : null;

        public void SetTexture(string name, Texture value) => m_textures[name] = value;

        /// <summary>
        /// This always returns true here because no shader exists; Unity returns false when the
        /// pass cannot be used for rendering.
        /// </summary>
        public bool SetPass(int pass) => true;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector2[] vertices { get; private set; }
        public Vector2[] uv { get; private set; }
        public ushort[] triangles { get; private set; }

        // A full-rect quad: pivot in pixels from the rect's corner, vertices in units about the pivot.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            Vector2 pivotPixels = new Vector2(rect.width * pivot.x, rect.height * pivot.y);
            Vector2[] corners = { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
            Vector2[] vertices = new Vector2[4];
            Vector2[] uv = new Vector2[4];
            for (int i = 0; i < 4; i++)
            {
                Vector2 pixel = Vector2.Scale(corners[i], rect.size);
                vertices[i] = (pixel - pivotPixels) / pixelsPerUnit;
                uv[i] = new Vector2((rect.x + pixel.x) / texture.width, (rect.y + pixel.y) / texture.height);
            }
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = pivotPixels,
                pixelsPerUnit = pixelsPerUnit,
                vertices = vertices,
                uv = uv,
                triangles = new ushort[] { 0, 1, 2, 2, 3, 0 }
            };
        }
    }

    public class Mesh : Object
    {
        public bool isReadable { get; set; } = true;
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }

        public void RecalculateTangents()
        {
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public class MeshRenderer : Renderer
    {
    }
}
