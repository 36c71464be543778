// Stand-in for Unity's Texture, Texture2D, RenderTexture and TextureFormat (UnityEngine): headless; pixels kept per mip level and read back.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color32[][] _mips;
        readonly int _width, _height;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.ARGB32, true) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipmap)
        {
            _width = width;
            _height = height;
            this.format = format;
            int count = 1;
            if (mipmap) for (int m = Math.Max(width, height); m > 1; m >>= 1) count++;
            _mips = new Color32[count][];
            for (int i = 0; i < count; i++) _mips[i] = new Color32[MipW(i) * MipH(i)];
        }

        public override int width { get { return _width; } set { throw new InvalidOperationException("Texture2D size cannot be set"); } }
        public override int height { get { return _height; } set { throw new InvalidOperationException("Texture2D size cannot be set"); } }
        public TextureFormat format { get; private set; }

        int MipW(int m) { return Math.Max(1, _width >> m); }
        int MipH(int m) { return Math.Max(1, _height >> m); }

        void CheckBlock(int x, int y, int w, int h, int mip)
        {
            if (mip < 0 || mip >= _mips.Length) throw new ArgumentException("Invalid mip level " + mip);
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > MipW(mip) || y + h > MipH(mip)) throw new ArgumentException("Texture rectangle is out of bounds");
        }

        /// <summary>
        /// Only RGB24 changes stored colours here, with alpha forced to 255. Unity also lowers
        /// precision for formats such as ARGB4444 and RGB565, while this stub keeps 8 bits per
        /// channel for every format.
        /// </summary>
        Color32 Fix(Color32 c) { if (format == TextureFormat.RGB24) c.a = 255; return c; }

        public Color GetPixel(int x, int y)
        {
            // This stub always clamps coordinates that fall outside the texture. Unity clamps or
            // repeats by the texture's wrap mode, which is Repeat by default, so x = -1 on a
            // 4-wide texture gives column 3 in Unity but column 0 here.
            x = Mathf.Clamp(x, 0, _width - 1);
            y = Mathf.Clamp(y, 0, _height - 1);
            return _mips[0][y * _width + x];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < _width && y < _height) _mips[0][y * _width + x] = Fix(ToColor32(color));
        }

        public Color[] GetPixels() { return GetPixels(0); }

        public Color[] GetPixels(int miplevel) { return GetPixels(0, 0, MipW(miplevel), MipH(miplevel), miplevel); }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight) { return GetPixels(x, y, blockWidth, blockHeight, 0); }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight, int miplevel)
        {
            CheckBlock(x, y, blockWidth, blockHeight, miplevel);
            var src = _mips[miplevel];
            int w = MipW(miplevel);
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    result[j * blockWidth + i] = src[(y + j) * w + x + i];
            return result;
        }

        public Color32[] GetPixels32() { return GetPixels32(0); }

        public Color32[] GetPixels32(int miplevel) { return (Color32[])_mips[miplevel].Clone(); }

        public void SetPixels(Color[] colors) { SetPixels(colors, 0); }

        public void SetPixels(Color[] colors, int miplevel) { SetPixels(0, 0, MipW(miplevel), MipH(miplevel), colors, miplevel); }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors) { SetPixels(x, y, blockWidth, blockHeight, colors, 0); }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel)
        {
            CheckBlock(x, y, blockWidth, blockHeight, miplevel);
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            var dst = _mips[miplevel];
            int w = MipW(miplevel);
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    dst[(y + j) * w + x + i] = Fix(ToColor32(colors[j * blockWidth + i]));
        }

        public void SetPixels32(Color32[] colors) { SetPixels32(colors, 0); }

        public void SetPixels32(Color32[] colors, int miplevel)
        {
            var dst = _mips[miplevel];
            if (colors.Length < dst.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < dst.Length; i++) dst[i] = Fix(colors[i]);
        }

        public void Apply() { Apply(true); }

        /// <summary>Rebuilds the lower mip levels from level 0 by 2x2 averaging when asked.</summary>
        public void Apply(bool updateMipmaps)
        {
            if (!updateMipmaps) return;
            for (int m = 1; m < _mips.Length; m++)
            {
                Color32[] src = _mips[m - 1], dst = _mips[m];
                int sw = MipW(m - 1), sh = MipH(m - 1), w = MipW(m), h = MipH(m);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int r = 0, g = 0, b = 0, a = 0;
                        for (int k = 0; k < 4; k++)
                        {
                            Color32 c = src[Math.Min(2 * y + k / 2, sh - 1) * sw + Math.Min(2 * x + k % 2, sw - 1)];
                            r += c.r; g += c.g; b += c.b; a += c.a;
                        }
                        dst[y * w + x] = new Color32((byte)(r / 4), (byte)(g / 4), (byte)(b / 4), (byte)(a / 4));
                    }
            }
        }

        /// <summary>Copies a block of the active render texture into this texture; source rows are counted from the top, as Direct3D does.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            int w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    SetPixel(destX + i, destY + j, rt == null ? Color.black : (Color)rt.Read((int)source.x + i, rt.height - 1 - ((int)source.y + j)));
        }

        internal static Color32 ToColor32(Color c)
        {
            return new Color32((byte)Mathf.Round(Mathf.Clamp01(c.r) * 255f), (byte)Mathf.Round(Mathf.Clamp01(c.g) * 255f),
                (byte)Mathf.Round(Mathf.Clamp01(c.b) * 255f), (byte)Mathf.Round(Mathf.Clamp01(c.a) * 255f));
        }

        internal override void OnCloned()
        {
            base.OnCloned();
            _mips = Array.ConvertAll(_mips, m => (Color32[])m.Clone());
        }
    }

    public class RenderTexture : Texture
    {
        internal Color32[] _pixels;
        internal float[] _depth;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        public static RenderTexture active { get; set; }

        public int depth { get; set; }

        /// <summary>
        /// Unity pools temporary render textures and reuses matching ones. This stub allocates a
        /// new one on every call.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) { return new RenderTexture(width, height, depthBuffer); }

        internal void Ensure()
        {
            if (_pixels != null && _pixels.Length == width * height) return;
            _pixels = new Color32[width * height];
            _depth = new float[width * height];
        }

        /// <summary>Pixel at x, y counted from the bottom row; black outside.</summary>
        internal Color32 Read(int x, int y)
        {
            Ensure();
            if (x < 0 || y < 0 || x >= width || y >= height) return new Color32(0, 0, 0, 255);
            return _pixels[y * width + x];
        }
    }
}
