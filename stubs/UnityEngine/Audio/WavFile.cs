// Stand-in for the Unity engine, written for this project: WAV reading (microphone source, and the game's sound and voice files) and streaming WAV writing (speakers).
using System;
using System.IO;
using System.Text;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("REPO")] // the game stand-in reads its WAV settings with WavFile

namespace UnityEngine.Audio
{
    internal static class WavFile
    {
        // Reads RIFF/WAVE PCM 8/16/24/32-bit or IEEE float 32/64-bit into interleaved floats.
        internal static float[] Read(string path, out int channels, out int rate)
        {
            using var r = new BinaryReader(File.OpenRead(path));
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF") throw new InvalidDataException("Not a RIFF file: " + path);
            r.ReadUInt32();
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE") throw new InvalidDataException("Not a WAVE file: " + path);
            int format = 0, bits = 0; channels = 0; rate = 0;
            while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
            {
                string id = Encoding.ASCII.GetString(r.ReadBytes(4)); long size = r.ReadUInt32(), next = r.BaseStream.Position + size + (size & 1);
                if (id == "fmt ")
                {
                    format = r.ReadUInt16(); channels = r.ReadUInt16(); rate = r.ReadInt32(); r.ReadInt32(); r.ReadUInt16(); bits = r.ReadUInt16();
                    if (format == 0xFFFE && size >= 26) { r.ReadBytes(8); format = r.ReadUInt16(); }
                }
                else if (id == "data")
                {
                    if (channels <= 0 || rate <= 0 || bits <= 0) throw new InvalidDataException("WAVE data before its format: " + path);
                    if (!(format == 1 && bits is 8 or 16 or 24 or 32) && !(format == 3 && bits is 32 or 64)) throw new InvalidDataException("Unsupported WAVE encoding " + format + "/" + bits + " bits: " + path);
                    size = Math.Min(size, r.BaseStream.Length - r.BaseStream.Position);
                    int width = bits / 8; var bytes = r.ReadBytes((int)(size / (width * channels) * width * channels));
                    var result = new float[bytes.Length / width];
                    for (int i = 0, at = 0; i < result.Length; i++, at += width)
                        result[i] = format == 3 ? (bits == 32 ? BitConverter.ToSingle(bytes, at) : (float)BitConverter.ToDouble(bytes, at))
                            : bits == 8 ? (bytes[at] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(bytes, at) / 32768f
                            : bits == 24 ? ((bytes[at] | bytes[at + 1] << 8 | (sbyte)bytes[at + 2] << 16)) / 8388608f
                            : BitConverter.ToInt32(bytes, at) / 2147483648f;
                    return result;
                }
                r.BaseStream.Position = next;
            }
            throw new InvalidDataException("WAVE file without data: " + path);
        }
    }

    // 16-bit PCM; the header sizes are brought up to date every second and on Dispose.
    internal sealed class WavWriter : IDisposable
    {
        readonly FileStream file; readonly int channels, rate; long frames, lastHeader;
        internal readonly string Path;

        internal WavWriter(string path, int channels, int rate)
        {
            Path = path; this.channels = channels; this.rate = rate;
            string dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            Header();
        }

        internal void Write(float[] data, int count)
        {
            var bytes = new byte[count * 2];
            for (int i = 0; i < count; i++)
            {
                short v = (short)Math.Round(Math.Clamp(data[i], -1f, 1f) * 32767f);
                bytes[2 * i] = (byte)v; bytes[2 * i + 1] = (byte)(v >> 8);
            }
            file.Write(bytes, 0, bytes.Length); frames += count / channels;
            if (frames - lastHeader >= rate) Header();
        }

        void Header()
        {
            long end = file.Position; uint data = (uint)Math.Min(frames * channels * 2, uint.MaxValue - 36);
            var w = new BinaryWriter(file, Encoding.ASCII, true);
            file.Position = 0;
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(data + 36); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(rate); w.Write(rate * channels * 2);
            w.Write((short)(channels * 2)); w.Write((short)16); w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data);
            w.Flush(); file.Position = Math.Max(end, 44); file.Flush(); lastHeader = frames;
        }

        public void Dispose() { Header(); file.Dispose(); }
    }
}
