// Stand-in for the Unity engine, written for this project: Texture, Texture2D and RenderTexture holding real RGBA8 pixel arrays; Graphics.Blit; AsyncGPUReadback; ScreenCapture.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Texture : Object
    {
        // GPU-side pixels, RGBA8, rows bottom first. For a Texture2D they are refreshed by Apply.
        internal byte[] Gpu = Array.Empty<byte>();
        internal int W, H;
        internal Texture() { }
        public int width => W;
        public int height => H;
        public virtual TextureDimension dimension => TextureDimension.Tex2D;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;

        // Samples the GPU copy at pixel coordinates (centre of texel i is i + 0.5), clamped at the edges.
        internal void Sample(float x, float y, Span<double> rgba)
        {
            rgba.Clear();
            if (W == 0 || H == 0) return;
            if (filterMode == FilterMode.Point)
            {
                int px = Math.Clamp((int)Math.Floor(x), 0, W - 1), py = Math.Clamp((int)Math.Floor(y), 0, H - 1);
                for (int c = 0; c < 4; c++) rgba[c] = Gpu[(py * W + px) * 4 + c];
                return;
            }
            double fx = x - .5, fy = y - .5; int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy); double tx = fx - x0, ty = fy - y0;
            for (int j = 0; j < 2; j++)
                for (int i = 0; i < 2; i++)
                {
                    double w = (i == 0 ? 1 - tx : tx) * (j == 0 ? 1 - ty : ty); if (w == 0) continue;
                    int sx = Math.Clamp(x0 + i, 0, W - 1), sy = Math.Clamp(y0 + j, 0, H - 1);
                    for (int c = 0; c < 4; c++) rgba[c] += w * Gpu[(sy * W + sx) * 4 + c];
                }
        }
    }

    public class Texture2D : Texture
    {
        byte[] cpu;
        static Texture2D white;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// textureFormat, mipChain and linear are ignored: pixels are always stored as four bytes
        /// per texel in one level, while Unity honours the requested format, mip chain and colour
        /// space.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width < 1 || height < 1) throw new ArgumentException("Texture dimensions must be at least 1x1 (got " + width + "x" + height + ").");
            Reinitialize(width, height);
        }


        internal void Reinitialize(int width, int height) { W = width; H = height; cpu = new byte[width * height * 4]; Gpu = new byte[cpu.Length]; }
        internal void SetRgba(byte[] rgba, bool readable) { cpu = readable ? (byte[])rgba.Clone() : null; Gpu = (byte[])rgba.Clone(); }
        internal byte[] Cpu => cpu ?? throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    Array.Fill(white.cpu, (byte)255); white.Apply();
                }
                return white;
            }
        }

        static int Wrap(int i, int n, TextureWrapMode mode) => mode switch
        {
            TextureWrapMode.Clamp => Math.Clamp(i, 0, n - 1),
            _ => ((i % n) + n) % n,
        };

        public Color GetPixel(int x, int y)
        {
            var p = Cpu; int i = (Wrap(y, H, wrapMode) * W + Wrap(x, W, wrapMode)) * 4;
            return new Color(p[i] / 255f, p[i + 1] / 255f, p[i + 2] / 255f, p[i + 3] / 255f);
        }
        public Color[] GetPixels()
        {
            var p = Cpu; var r = new Color[W * H];
            for (int i = 0; i < r.Length; i++) r[i] = new Color(p[i * 4] / 255f, p[i * 4 + 1] / 255f, p[i * 4 + 2] / 255f, p[i * 4 + 3] / 255f);
            return r;
        }
        static byte Q(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
        public void SetPixels(Color[] colors)
        {
            var p = Cpu;
            if (colors == null || colors.Length != W * H) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data in the texture.");
            for (int i = 0; i < colors.Length; i++) { p[i * 4] = Q(colors[i].r); p[i * 4 + 1] = Q(colors[i].g); p[i * 4 + 2] = Q(colors[i].b); p[i * 4 + 3] = Q(colors[i].a); }
        }
        public void SetPixels32(Color32[] colors)
        {
            var p = Cpu;
            if (colors == null || colors.Length != W * H) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data in the texture.");
            for (int i = 0; i < colors.Length; i++) { p[i * 4] = colors[i].r; p[i * 4 + 1] = colors[i].g; p[i * 4 + 2] = colors[i].b; p[i * 4 + 3] = colors[i].a; }
        }

        /// <summary>
        /// updateMipmaps does nothing because this stub keeps no mip levels, whereas Unity
        /// regenerates them from the top level when the texture has a mip chain.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Gpu = (byte[])Cpu.Clone();
            if (makeNoLongerReadable) cpu = null;
        }

        // Reads from RenderTexture.active, or from the blank screen frame when none is active; rows bottom first.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            // With no active RenderTexture the read area is filled with opaque black, while Unity
            // reads back the rendered screen. recalculateMipMaps is ignored.
            var p = Cpu; var rt = RenderTexture.active;
            int sw = rt != null ? rt.width : Screen.width, sh = rt != null ? rt.height : Screen.height;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            if (sx < 0 || sy < 0 || sx + w > sw || sy + h > sh || destX < 0 || destY < 0 || destX + w > W || destY + h > H)
                Debug.LogError("Trying to read pixel out of bounds");
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= sw || fy >= sh || tx < 0 || ty < 0 || tx >= W || ty >= H) continue;
                    int d = (ty * W + tx) * 4;
                    if (rt != null) Buffer.BlockCopy(rt.Gpu, (fy * sw + fx) * 4, p, d, 4);
                    else { p[d] = p[d + 1] = p[d + 2] = 0; p[d + 3] = 255; }
                }
        }

        /// <summary>
        /// This returns a copy, so writing into the array leaves the texture unchanged, unlike
        /// Unity, whose array points straight at the texture memory and whose writes take effect on
        /// Apply.
        /// </summary>
        public NativeArray<T> GetRawTextureData<T>() where T : struct => new NativeArray<T>(MemoryMarshal.Cast<byte, T>(Cpu).ToArray(), Allocator.Temp);
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new();

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            if (width < 1 || height < 1) throw new ArgumentException("RenderTexture dimensions must be at least 1x1.");
            W = width; H = height; this.depth = depth; this.format = format; Gpu = new byte[width * height * 4];
        }

        public static RenderTexture active { get; set; }
        internal readonly int depth;
        internal readonly RenderTextureFormat format;
        /// <summary>
        /// Pooled textures are only reused on a match and are never freed here, whereas Unity
        /// releases temporaries that go unused for a few frames.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.ARGB32, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            lock (pool)
                for (int i = 0; i < pool.Count; i++)
                {
                    var t = pool[i];
                    if (t == null) { pool.RemoveAt(i--); continue; }
                    if (t.width == width && t.height == height && t.depth == depthBuffer && t.format == format) { pool.RemoveAt(i); return t; }
                }
            return new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer " + width + "x" + height };
        }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            if (active == temp) active = null;
            lock (pool) if (!pool.Contains(temp)) pool.Add(temp);
        }
    }

    public static class Graphics
    {
        // Copies source into dest, scaled to dest's size (bilinear unless the source uses point filtering). A null dest is the screen, which is not drawn.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            var result = new byte[dest.width * dest.height * 4]; Span<double> c = stackalloc double[4];
            float sx = (float)source.width / dest.width, sy = (float)source.height / dest.height;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    source.Sample((x + .5f) * sx, (y + .5f) * sy, c);
                    for (int k = 0; k < 4; k++) result[(y * dest.width + x) * 4 + k] = (byte)Math.Clamp(Math.Round(c[k]), 0, 255);
                }
            // Unlike Unity, whose Blit leaves dest as the active render target, this stub does not
            // change RenderTexture.active.
            dest.Gpu = result;
        }
    }

    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
            if (string.IsNullOrEmpty(filename)) { Debug.LogError("CaptureScreenshot: the file name is empty."); return; }
            // The file is written at the end of the frame as an all-black opaque image of Screen
            // size, not the rendered screen that Unity saves.
            lock (RenderFrame.Screenshots) RenderFrame.Screenshots.Add(filename);
        }
    }

    // End-of-frame work of the render stand-in, called from EngineHooks.EndOfFrame.
    internal static class RenderFrame
    {
        internal static readonly List<string> Screenshots = new();
        static byte[] blankFrame;

        internal static void EndOfFrame()
        {
            AsyncGPUReadback.CompletePending();
            string[] shots;
            lock (Screenshots) { shots = Screenshots.ToArray(); Screenshots.Clear(); }
            foreach (var file in shots)
                try
                {
                    if (blankFrame == null)
                    {
                        var rgba = new byte[Screen.width * Screen.height * 4];
                        for (int i = 3; i < rgba.Length; i += 4) rgba[i] = 255;
                        blankFrame = Png.Encode(rgba, Screen.width, Screen.height, Screen.width * 4);
                    }
                    string path = Path.GetFullPath(file); string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllBytes(path, blankFrame);
                }
                catch (Exception ex) { Debug.LogException(ex); }
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        internal sealed class State { public byte[] Data; public bool Done, Error; public Action<AsyncGPUReadbackRequest> Callback; public bool Called; }
        internal readonly State state;
        internal AsyncGPUReadbackRequest(State s) { state = s; }
        public bool hasError { get { if (state == null) return true; lock (state) return state.Error; } }
        public void WaitForCompletion() => AsyncGPUReadback.Complete(this);
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            byte[] data;
            lock (state)
            {
                if (!state.Done || state.Error) throw new InvalidOperationException("Cannot access the data as it is not available");
                if (layer != 0) throw new ArgumentException("Layer index is out of range");
                data = state.Data;
            }
            return new NativeArray<T>(MemoryMarshal.Cast<byte, T>(data).ToArray(), Allocator.Temp);
        }
    }

    public static class AsyncGPUReadback
    {
        static readonly List<AsyncGPUReadbackRequest.State> pending = new();

        // The pixels (RGBA32, the only format declared) are taken when the request is made; the request completes at the end of the frame.
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            var s = new AsyncGPUReadbackRequest.State { Callback = callback };
            if (src == null || mipIndex != 0) s.Error = true;
            else s.Data = (byte[])src.Gpu.Clone();
            var request = new AsyncGPUReadbackRequest(s);
            lock (pending) pending.Add(s);
            return request;
        }

        internal static void Complete(AsyncGPUReadbackRequest request)
        {
            var s = request.state; Action<AsyncGPUReadbackRequest> callback = null;
            lock (s) { s.Done = true; if (!s.Called) { s.Called = true; callback = s.Callback; } }
            lock (pending) pending.Remove(s);
            try { callback?.Invoke(request); } catch (Exception ex) { Debug.LogException(ex); }
        }

        internal static void CompletePending()
        {
            AsyncGPUReadbackRequest.State[] all;
            lock (pending) all = pending.ToArray();
            foreach (var s in all) Complete(new AsyncGPUReadbackRequest(s));
        }
    }
}
