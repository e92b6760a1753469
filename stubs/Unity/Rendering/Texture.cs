// Stand-in for the Unity engine, written for this project: Texture, Texture2D (its size and a
// CPU array of pixels), RenderTexture and their enums.
using System;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        public int width { get { return m_Width; } }
        public int height { get { return m_Height; } }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        protected Texture() { }
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] m_Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive: " + width + "x" + height);
            m_Width = width; m_Height = height;
            m_Pixels = new Color[width * height];
        }

        private static Texture2D s_White;
        /// A shared 4x4 white texture.
        public static Texture2D whiteTexture
        {
            get
            {
                if (!IsAlive(s_White))
                {
                    s_White = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < s_White.m_Pixels.Length; i++) s_White.m_Pixels[i] = Color.white;
                }
                return s_White;
            }
        }

        // Coordinates outside the texture are clamped or repeated by the wrap mode.
        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Clamp) { x = Mathf.Clamp(x, 0, m_Width - 1); y = Mathf.Clamp(y, 0, m_Height - 1); }
            else { x = ((x % m_Width) + m_Width) % m_Width; y = ((y % m_Height) + m_Height) % m_Height; }
            return y * m_Width + x;
        }

        public void SetPixel(int x, int y, Color color) { m_Pixels[Index(x, y)] = color; }

        /// Row by row from the bottom left, width * height colours.
        public void SetPixels(Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < m_Pixels.Length)
                throw new ArgumentException("SetPixels: array has " + colors.Length + " colors, the texture needs " + m_Pixels.Length);
            Array.Copy(colors, m_Pixels, m_Pixels.Length);
        }

        /// The pixels held here are already what the texture shows; there is no GPU copy to upload.
        public void Apply() { }
    }

    public sealed class RenderTexture : Texture
    {
        public bool useMipMap;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width; m_Height = height;
        }

        public bool Create() { return true; }
        public void Release() { }
    }
}
