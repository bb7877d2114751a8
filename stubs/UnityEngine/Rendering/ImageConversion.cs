// Stand-in for the Unity engine, written for this project: ImageConversion with a real PNG encoder and decoder (zlib via System.IO.Compression).
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            return Png.Encode(tex.Cpu, tex.width, tex.height, tex.width * 4);
        }

        // Thread safe: touches no engine object. Rows are bottom first, like texture data.
        public static byte[] EncodeArrayToPNG(byte[] array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            // Only RGBA8 is accepted here; Unity's EncodeArrayToPNG also encodes other graphics
            // formats, such as 16-bit and single-channel ones.
            if (format != GraphicsFormat.R8G8B8A8_UNorm) throw new ArgumentException("EncodeArrayToPNG: unsupported format " + format);
            if (width == 0 || height == 0) throw new ArgumentException("EncodeArrayToPNG: width and height must be positive.");
            long stride = rowBytes == 0 ? width * 4L : rowBytes;
            if (stride < width * 4L || array.Length < stride * (height - 1) + width * 4L) throw new ArgumentException("EncodeArrayToPNG: the array is too small for the given size.");
            return Png.Encode(array, (int)width, (int)height, (int)stride);
        }

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            // Only 8-bit RGBA, non-interlaced PNGs with filter None on every row are read here;
            // Unity's LoadImage also reads JPG and the other PNG colour types, bit depths and
            // filters, so such data gives false here.
            if (data == null || !Png.TryDecode(data, out var rgba, out int w, out int h)) return false;
            tex.Reinitialize(w, h); tex.SetRgba(rgba, !markNonReadable);
            return true;
        }
    }

    internal static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static readonly uint[] CrcTable = BuildCrc();
        static uint[] BuildCrc()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
            return t;
        }
        static uint Crc(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
        {
            uint c = 0xFFFFFFFFu;
            foreach (byte x in a) c = CrcTable[(c ^ x) & 0xFF] ^ (c >> 8);
            foreach (byte x in b) c = CrcTable[(c ^ x) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }
        static void Chunk(Stream s, string type, byte[] data)
        {
            Span<byte> head = stackalloc byte[4]; var t = Encoding.ASCII.GetBytes(type);
            BinaryPrimitives.WriteInt32BigEndian(head, data.Length); s.Write(head); s.Write(t); s.Write(data);
            BinaryPrimitives.WriteUInt32BigEndian(head, Crc(t, data)); s.Write(head);
        }

        // RGBA8 rows bottom first (stride bytes apart) -> PNG colour type 6, top row first, filter None.
        internal static byte[] Encode(byte[] rgba, int width, int height, int stride)
        {
            var output = new MemoryStream(); output.Write(Signature);
            var ihdr = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(ihdr, width); BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
            ihdr[8] = 8; ihdr[9] = 6;
            Chunk(output, "IHDR", ihdr);
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Fastest, true))
                for (int y = height - 1; y >= 0; y--) { z.WriteByte(0); z.Write(rgba, y * stride, width * 4); }
            Chunk(output, "IDAT", packed.ToArray());
            Chunk(output, "IEND", Array.Empty<byte>());
            return output.ToArray();
        }

        // PNGs as Encode writes them (colour type 6, bit depth 8, not interlaced, filter None) -> RGBA8 rows bottom first.
        internal static bool TryDecode(byte[] data, out byte[] rgba, out int width, out int height)
        {
            rgba = null; width = height = 0;
            try
            {
                if (data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(Signature)) return false;
                int pos = 8, depth = 0, type = 0, interlace = 0; var idat = new MemoryStream(); bool header = false;
                while (pos + 12 <= data.Length)
                {
                    int len = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(pos)); string t = Encoding.ASCII.GetString(data, pos + 4, 4);
                    if (len < 0 || pos + 12L + len > data.Length) return false;
                    var body = data.AsSpan(pos + 8, len);
                    if (Crc(data.AsSpan(pos + 4, 4), body) != BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(pos + 8 + len))) return false;
                    if (t == "IHDR")
                    {
                        width = BinaryPrimitives.ReadInt32BigEndian(body); height = BinaryPrimitives.ReadInt32BigEndian(body.Slice(4));
                        depth = body[8]; type = body[9]; interlace = body[12]; header = true;
                    }
                    else if (t == "IDAT") idat.Write(body);
                    else if (t == "IEND") break;
                    pos += 12 + len;
                }
                if (!header || width < 1 || height < 1 || (long)width * height > 1L << 28 || depth != 8 || type != 6 || interlace != 0) return false;
                int rowBytes = width * 4;
                var raw = new byte[(long)(rowBytes + 1) * height];
                idat.Position = 0;
                using (var z = new ZLibStream(idat, CompressionMode.Decompress)) { int read = 0, n; while (read < raw.Length && (n = z.Read(raw, read, raw.Length - read)) > 0) read += n; if (read != raw.Length) return false; }
                rgba = new byte[width * height * 4];
                for (int y = 0; y < height; y++)
                {
                    if (raw[y * (rowBytes + 1)] != 0) throw new InvalidDataException();
                    Array.Copy(raw, y * (rowBytes + 1) + 1, rgba, (height - 1 - y) * rowBytes, rowBytes);
                }
                return true;
            }
            catch (Exception e) when (e is InvalidDataException or IOException or ArgumentException or IndexOutOfRangeException) { rgba = null; return false; }
        }
    }
}
