// Stand-in for Unity (UnityEngine): textures that keep their pixels, sprites, render textures, and PNG encoding.
// Nothing is drawn: a render texture is only a block of RGBA32 pixels.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        internal byte[] Data;
        public virtual int width { get; internal set; }
        public virtual int height { get; internal set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        internal int RowBytes => Data.Length / Math.Max(1, height);
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format;
            Data = new byte[width * height * (format == TextureFormat.RGBAFloat ? 16 : 4)];
        }

        public TextureFormat format { get; }
        public bool isReadable => true;

        public void SetPixels32(Il2CppStructArray<Color32> pixels)
        {
            for (int i = 0; i < pixels.Length; i++)
            {
                var c = pixels[i];
                Data[i * 4] = c.r; Data[i * 4 + 1] = c.g; Data[i * 4 + 2] = c.b; Data[i * 4 + 3] = c.a;
            }
        }

        public void Apply() { }
        /// <summary>
        /// Both Apply overloads do nothing here. In Unity, makeNoLongerReadable true drops the CPU
        /// copy of the pixels, but this texture keeps its data and stays readable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public Il2CppStructArray<byte> GetRawTextureData() => (byte[])Data.Clone();
        public void LoadRawTextureData(Il2CppStructArray<byte> data) => Array.Copy(data.Items, Data, Data.Length);

        // Copies from RenderTexture.active, both RGBA32.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            int w = (int)source.width, rowBytes = w * 4;
            for (int y = 0; y < (int)source.height; y++)
                Array.Copy(src.Data, ((int)source.y + y) * src.RowBytes + (int)source.x * 4,
                           Data, (destY + y) * RowBytes + destX * 4, rowBytes);
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// depthBuffer and format are ignored, and each call makes a new texture, where Unity hands
        /// out pooled ones. ReleaseTemporary then destroys it instead of returning it to a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
            => new() { width = width, height = height, Data = new byte[width * height * 4] };

        public static void ReleaseTemporary(RenderTexture rt) => Object.Destroy(rt);
    }

    public static class Graphics
    {
        // Same-size RGBA32 copy: no scaling, no shaders.
        public static void Blit(Texture source, RenderTexture dest)
            => Array.Copy(source.Data, dest.Data, Math.Min(source.Data.Length, dest.Data.Length));
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new() { texture = texture, textureRect = rect };
    }

    public static class ImageConversion
    {
        // A real PNG: 8-bit RGBA, rows top first (Unity's rows start at the bottom).
        public static Il2CppStructArray<byte> EncodeToPNG(Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int y = h - 1; y >= 0; y--)
                {
                    z.WriteByte(0);
                    z.Write(tex.Data, y * w * 4, w * 4);
                }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var head = new byte[13];
            BigEndian(head, 0, (uint)w); BigEndian(head, 4, (uint)h);
            head[8] = 8; head[9] = 6;
            Chunk(png, "IHDR", head);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void BigEndian(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var b = new byte[12 + data.Length];
            BigEndian(b, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, b, 4);
            data.CopyTo(b, 8);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (0 - (crc & 1)));
            }
            BigEndian(b, 8 + data.Length, ~crc);
            s.Write(b);
        }
    }
}
