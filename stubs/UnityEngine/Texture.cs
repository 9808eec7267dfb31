// Stand-in for the Unity engine's textures, sprites, shaders and materials (UnityEngine), not Unity itself: pixels are kept, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGBAHalf = 17,
        RGBAFloat = 20,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7,
        DefaultHDR = 9,
        ARGBFloat = 11,
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2,
    }

    public class Texture : Object
    {
        // Pixels row by row from the bottom left.
        internal Color[] m_Pixels = new Color[0];
        internal int m_Width;
        internal int m_Height;

        protected Texture()
        {
        }

        public virtual int width
        {
            get => m_Width;
            set => throw new NotSupportedException("This texture's width cannot be set.");
        }

        public virtual int height
        {
            get => m_Height;
            set => throw new NotSupportedException("This texture's height cannot be set.");
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        // Eight-bit formats keep what a byte per channel can hold.
        internal virtual bool Bytes => true;

        internal void Alloc(int w, int h)
        {
            m_Width = Math.Max(0, w);
            m_Height = Math.Max(0, h);
            m_Pixels = new Color[m_Width * m_Height];
        }

        internal Color Store(Color c) => Bytes ? (Color)(Color32)c : c;

        // Point sampling at pixel centres, for copies between sizes.
        internal Color Sample(int x, int y, int w, int h) =>
            m_Pixels.Length == 0 ? Color.clear : m_Pixels[(y * m_Height / h) * m_Width + x * m_Width / w];
    }

    public sealed class Texture2D : Texture
    {
        TextureFormat m_Format;
        bool m_NotReadable;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        /// <summary>
        /// The mipChain and linear arguments are ignored, so unlike Unity no mip levels are made
        /// and no colour space is recorded.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Format = textureFormat;
            Alloc(width, height);
        }

        public TextureFormat format => m_Format;
        public bool isReadable => !m_NotReadable;
        internal override bool Bytes => m_Format != TextureFormat.RGBAHalf && m_Format != TextureFormat.RGBAFloat;

        void Readable()
        {
            if (m_NotReadable)
            {
                // Unity throws this same exception type and message when a script reads or writes
                // a non-readable texture; here only Apply with makeNoLongerReadable set can make a
                // texture non-readable.
                throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
            }
        }

        public Color[] GetPixels()
        {
            Readable();
            return (Color[])m_Pixels.Clone();
        }

        public Color32[] GetPixels32()
        {
            Readable();
            return Array.ConvertAll(m_Pixels, c => (Color32)c);
        }

        public void SetPixels(Color[] colors)
        {
            Readable();
            // This stub requires exactly width*height colours, so it also rejects a longer array,
            // which Unity accepts. The message speaks of "at least" but does not match this check.
            if (colors == null || colors.Length != m_Pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            for (int i = 0; i < colors.Length; i++)
            {
                m_Pixels[i] = Store(colors[i]);
            }
        }

        public void SetPixels32(Color32[] colors) => SetPixels(colors == null ? null : Array.ConvertAll(colors, c => (Color)c));

        public Color GetPixel(int x, int y)
        {
            Readable();
            return m_Pixels.Length == 0 ? Color.clear : m_Pixels[Wrap(y, m_Height) * m_Width + Wrap(x, m_Width)];
        }

        int Wrap(int i, int size) => wrapMode == TextureWrapMode.Repeat ? ((i % size) + size) % size : Mathf.Clamp(i, 0, size - 1);

        public void SetPixel(int x, int y, Color color)
        {
            Readable();
            if (x >= 0 && y >= 0 && x < m_Width && y < m_Height)
            {
                m_Pixels[y * m_Width + x] = Store(color);
            }
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        // Pixels are live already; only the readable flag changes.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => m_NotReadable |= makeNoLongerReadable;

        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);

        // Copies from the active RenderTexture, as reading back a render target does.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            // With no active RenderTexture this stub copies nothing, unlike Unity, which then
            // reads from the screen.
            if (rt == null)
            {
                return;
            }
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    // Pixels outside either texture are skipped without any message, and
                    // recalculateMipMaps is ignored.
                    if (fx >= 0 && fy >= 0 && fx < rt.m_Width && fy < rt.m_Height && tx >= 0 && ty >= 0 && tx < m_Width && ty < m_Height)
                    {
                        m_Pixels[ty * m_Width + tx] = Store(rt.m_Pixels[fy * rt.m_Width + fx]);
                    }
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> s_Free = new List<RenderTexture>();
        static RenderTexture s_Active;
        RenderTextureFormat m_Format;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.depth = depth;
            m_Format = format;
            Alloc(width, height);
        }

        public int depth { get; set; }
        public RenderTextureFormat format => m_Format;
        internal override bool Bytes => m_Format == RenderTextureFormat.ARGB32 || m_Format == RenderTextureFormat.Default;

        public static RenderTexture active
        {
            get => s_Active;
            set => s_Active = value;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            // The pool match ignores readWrite. Pooled textures stay here until they are handed
            // out again, unlike Unity, which frees unused temporaries after a few frames.
            RenderTexture rt = s_Free.Find(f => f && f.m_Width == width && f.m_Height == height && f.depth == depthBuffer && f.m_Format == format);
            if (rt != null)
            {
                s_Free.Remove(rt);
                return rt;
            }
            return new RenderTexture(width, height, depthBuffer, format, readWrite);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !s_Free.Contains(temp))
            {
                s_Free.Add(temp);
            }
        }

        /// <summary>
        /// Create and Release do nothing here, so pixels survive Release, unlike Unity, where
        /// Release frees the texture's memory and its contents are lost.
        /// </summary>
        public bool Create() => true;

        public void Release()
        {
        }
    }

    public class Graphics
    {
        // Copies the pixels across (scaled by nearest pixel) and leaves dest as the active target.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null)
            {
                return;
            }
            // The source's filterMode and wrapMode are ignored, and every target pixel takes its
            // nearest source pixel.
            for (int y = 0; y < dest.m_Height; y++)
            {
                for (int x = 0; x < dest.m_Width; x++)
                {
                    dest.m_Pixels[y * dest.m_Width + x] = dest.Store(source.Sample(x, y, dest.m_Width, dest.m_Height));
                }
            }
            RenderTexture.active = dest;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        Sprite()
        {
        }

        // The pivot is given as a fraction of the rect, and kept in pixels.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        Shader()
        {
        }

        // One shader object per name.
        public static Shader Find(string name)
        {
            // Any name gives a shader here, unlike Unity, whose Shader.Find returns null for a
            // name it cannot find. A null name throws from the dictionary lookup.
            if (!s_Shaders.TryGetValue(name, out Shader s) || s == null)
            {
                s = s_Shaders[name] = new Shader { name = name };
            }
            return s;
        }
    }

    // Named properties exist once something has set them.
    public class Material : Object
    {
        Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();

        /// <summary>
        /// The shader declares no properties here, so HasProperty and the Has methods stay false
        /// until a Set call. In Unity they report the shader's own properties.
        /// </summary>
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            Cloner.CopyFields(source, this, null);
            m_Name = source.m_Name;
        }

        public Shader shader { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public bool HasProperty(string name) => m_Colors.ContainsKey(name) || m_Floats.ContainsKey(name) || m_Textures.ContainsKey(name);
        public bool HasColor(string name) => m_Colors.ContainsKey(name);
        public bool HasFloat(string name) => m_Floats.ContainsKey(name);
        public bool HasTexture(string name) => m_Textures.ContainsKey(name);
        public Color GetColor(string name) => m_Colors.TryGetValue(name, out Color c) ? c : default;
        public void SetColor(string name, Color value) => m_Colors[name] = value;
        public float GetFloat(string name) => m_Floats.TryGetValue(name, out float f) ? f : 0f;
        public void SetFloat(string name, float value) => m_Floats[name] = value;
        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        internal Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        internal Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();

        public bool isEmpty => m_Colors.Count + m_Floats.Count + m_Textures.Count == 0;

        public void Clear()
        {
            m_Colors.Clear();
            m_Floats.Clear();
            m_Textures.Clear();
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            m_Colors = new Dictionary<string, Color>(other.m_Colors);
            m_Floats = new Dictionary<string, float>(other.m_Floats);
            m_Textures = new Dictionary<string, Texture>(other.m_Textures);
        }

        public bool HasColor(string name) => m_Colors.ContainsKey(name);
        public bool HasFloat(string name) => m_Floats.ContainsKey(name);
        public bool HasTexture(string name) => m_Textures.ContainsKey(name);
        public Color GetColor(string name) => m_Colors.TryGetValue(name, out Color c) ? c : default;
        public void SetColor(string name, Color value) => m_Colors[name] = value;
        public float GetFloat(string name) => m_Floats.TryGetValue(name, out float f) ? f : 0f;
        public void SetFloat(string name, float value) => m_Floats[name] = value;
        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
    }
}
