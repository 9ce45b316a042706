// Stand-in for UnityEngine (Unity 6): textures holding their pixels in memory (Texture, Texture2D, RenderTexture, Graphics.Blit); no GPU.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Textures keep Color32 pixels in a row-major array whose rows start at the bottom, and every
    /// copy works on these arrays on the CPU. Texture2D reads and writes pixel blocks,
    /// RenderTexture hands out pooled temporaries, ReadPixels copies from RenderTexture.active into
    /// a Texture2D, and Graphics.Blit resamples one texture into another. Once Apply is told to
    /// make a Texture2D no longer readable, its pixel reads and writes throw. Resizing keeps the
    /// overlapping block from the bottom-left corner.
    /// </summary>
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
    }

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
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2,
    }

    public class Texture : Object
    {
        private int m_Width;
        private int m_Height;

        // Row 0 is the bottom row, as in Unity.
        internal Color32[] m_Pixels = new Color32[0];

        public virtual int width { get => m_Width; set => Resize(value, m_Height); }
        public virtual int height { get => m_Height; set => Resize(m_Width, value); }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal void Resize(int w, int h)
        {
            if (w < 0 || h < 0)
            {
                throw new ArgumentException("Texture size must not be negative");
            }
            var pixels = new Color32[w * h];
            for (int y = 0; y < Math.Min(h, m_Height); y++)
            {
                for (int x = 0; x < Math.Min(w, m_Width); x++)
                {
                    pixels[y * w + x] = m_Pixels[y * m_Width + x];
                }
            }
            m_Width = w;
            m_Height = h;
            m_Pixels = pixels;
        }

        internal void Fill(Color32 c)
        {
            for (int i = 0; i < m_Pixels.Length; i++)
            {
                m_Pixels[i] = c;
            }
        }

        // Nearest texel at normalized coordinates, as a point-sampled copy would take it.
        internal Color32 Sample(float u, float v)
        {
            if (m_Width == 0 || m_Height == 0)
            {
                return new Color32(0, 0, 0, 0);
            }
            int x = Math.Min(m_Width - 1, Math.Max(0, (int)(u * m_Width)));
            int y = Math.Min(m_Height - 1, Math.Max(0, (int)(v * m_Height)));
            return m_Pixels[y * m_Width + x];
        }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_White;

        private readonly TextureFormat m_Format;

        /// <summary>
        /// mipChain is ignored, whereas Unity would allocate mip levels for it.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_Format = textureFormat;
            Resize(width, height);
            isReadable = true;
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    s_White.Fill(new Color32(255, 255, 255, 255));
                }
                return s_White;
            }
        }

        public bool isReadable { get; private set; }

        private void CheckReadable()
        {
            if (!isReadable)
            {
                throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
            }
        }

        private Color32 Store(Color32 c)
        {
            if (m_Format == TextureFormat.RGB24)
            {
                c.a = 255;
            }
            return c;
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > width || y + blockHeight > height)
            {
                throw new ArgumentException("Texture rectangle is out of bounds (" + x + " + " + blockWidth + " > " + width + " or " + y + " + " + blockHeight + " > " + height + ")");
            }
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
            {
                for (int i = 0; i < blockWidth; i++)
                {
                    result[j * blockWidth + i] = m_Pixels[(y + j) * width + x + i];
                }
            }
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors.Length != m_Pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            for (int i = 0; i < colors.Length; i++)
            {
                m_Pixels[i] = Store(colors[i]);
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors.Length != m_Pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            for (int i = 0; i < colors.Length; i++)
            {
                m_Pixels[i] = Store(colors[i]);
            }
        }

        // Copies a rectangle of the active RenderTexture (or of the screen when none is active) into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            CheckReadable();
            Texture from = RenderTexture.active;
            if (from == null)
            {
                from = ScreenCapture.Frame();
            }
            int x0 = (int)source.x, y0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
            {
                int sy = y0 + j, dy = destY + j;
                if (sy < 0 || sy >= from.height || dy < 0 || dy >= height)
                {
                    continue;
                }
                for (int i = 0; i < w; i++)
                {
                    int sx = x0 + i, dx = destX + i;
                    if (sx < 0 || sx >= from.width || dx < 0 || dx >= width)
                    {
                        continue;
                    }
                    m_Pixels[dy * width + dx] = Store(from.m_Pixels[sy * from.width + sx]);
                }
            }
        }

        public void Apply()
        {
            Apply(true, false);
        }

        public void Apply(bool updateMipmaps)
        {
            Apply(updateMipmaps, false);
        }

        /// <summary>
        /// Only the readability flag changes, and updateMipmaps is ignored; Unity would also upload
        /// the pixels to the GPU here.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable)
            {
                isReadable = false;
            }
        }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> s_Pool = new List<RenderTexture>();

        private readonly int m_Depth;

        private RenderTexture(int width, int height, int depth)
        {
            Resize(width, height);
            m_Depth = depth;
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// format and readWrite are ignored, so a pooled texture is matched on size and depth
        /// alone, whereas Unity's pool also matches on format.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            for (int i = 0; i < s_Pool.Count; i++)
            {
                var rt = s_Pool[i];
                if (rt.width == width && rt.height == height && rt.m_Depth == depthBuffer)
                {
                    s_Pool.RemoveAt(i);
                    return rt;
                }
            }
            return new RenderTexture(width, height, depthBuffer) { name = "TempBuffer " + width + "x" + height };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !s_Pool.Contains(temp))
            {
                s_Pool.Add(temp);
            }
        }
    }

    public static class Graphics
    {
        // Copies source into dest, scaled point-wise to dest's size; a null dest is the screen, which keeps no pixels here.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null)
            {
                return;
            }
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    // Sampling ignores source.filterMode, whereas Unity's bilinear default would
                    // blend neighbouring texels.
                    dest.m_Pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
                }
            }
        }
    }
}
