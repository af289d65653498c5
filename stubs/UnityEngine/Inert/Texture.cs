// Stand-in for UnityEngine textures and sprites: a real pixel array (row 0 at the bottom), nothing drawn;
// EncodeToPNG writes a valid RGBA PNG of the pixels.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public partial class Texture : Object
    {
        [SerializeField] internal Color[] px = new Color[0];
        [SerializeField] int m_Width, m_Height;
        public int width => m_Width;
        public int height => m_Height;

        protected void Alloc(int w, int h) { m_Width = Math.Max(0, w); m_Height = Math.Max(0, h); px = new Color[m_Width * m_Height]; }

        internal Color At(int x, int y)
        {
            if (width == 0 || height == 0) return default;
            // Out-of-range coordinates are always clamped here; Unity clamps or repeats them
            // according to the texture's wrap mode.
            return px[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        }
    }

    public partial class Texture2D : Texture
    {
        public Texture2D() { }
        public Texture2D(int width, int height) { Alloc(width, height); }

        public Color GetPixel(int x, int y) { return At(x, y); }
        public void SetPixels(Color[] colors) { Array.Copy(colors, px, Math.Min(colors.Length, px.Length)); }
        /// <summary>
        /// This does nothing, since pixels are read straight from the array; Unity uploads the
        /// changed pixels to the GPU.
        /// </summary>
        public void Apply() { }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int dx = destX + x, dy = destY + y;
                    if (dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    // With no active render texture this writes clear pixels; Unity reads from the
                    // screen in that case.
                    px[dy * width + dx] = src == null ? default : src.At((int)source.x + x, (int)source.y + y);
                }
        }

        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    Color32 c = px[y * width + x];
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a);
                }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BE(ihdr, 0, (uint)width); BE(ihdr, 4, (uint)height);
            ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void BE(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var b = new byte[12 + data.Length];
            BE(b, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) b[4 + i] = (byte)type[i];
            Array.Copy(data, 0, b, 8, data.Length);
            BE(b, 8 + data.Length, Crc32.Compute(b, 4, 8 + data.Length));
            s.Write(b);
        }
    }

    public partial class RenderTexture : Texture
    {
        public RenderTexture() { }
        public RenderTexture(int width, int height, int depth) { Alloc(width, height); this.depth = depth; }
        public int depth, anisoLevel, antiAliasing = 1;
        public bool autoGenerateMips = true;
        public bool Create() { return true; }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// This allocates a new texture on every call and ignores format and readWrite; Unity
        /// reuses textures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        { return new RenderTexture(width, height, depthBuffer); }
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static partial class Graphics
    {
        /// <summary>
        /// This copies by nearest-pixel scaling on the CPU; Unity renders the source through a
        /// shader, filtered by the texture's filter mode.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null || source.width == 0 || source.height == 0) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.px[y * dest.width + x] = source.At(x * source.width / dest.width, y * source.height / dest.height);
        }
    }

    public partial class Sprite : Object
    {
        [SerializeField] Texture2D m_Texture;
        [SerializeField] Rect m_Rect;
        public Texture2D texture => m_Texture;
        public Rect rect => m_Rect;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        { return new Sprite { m_Texture = texture, m_Rect = rect, name = texture ? texture.name : "" }; }
    }

    internal static class Crc32
    {
        static readonly uint[] table = Make();
        static uint[] Make()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; t[n] = c; }
            return t;
        }
        public static uint Compute(byte[] b, int start, int end)
        {
            uint c = 0xFFFFFFFF;
            for (int i = start; i < end; i++) c = table[(c ^ b[i]) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFF;
        }
    }
}
