// Stand-in for the Unity engine, written for this project: Mesh with real vertex streams, index buffer, sub-meshes, skinning and blend shapes; GraphicsBuffer.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class GraphicsBuffer : IDisposable
    {
        byte[] data; bool valid = true;
        /// <summary>
        /// Only Mesh creates these buffers, from a byte array it already holds; unlike Unity's
        /// GraphicsBuffer, this stub has no public constructor taking a target, count and stride.
        /// </summary>
        internal GraphicsBuffer(byte[] data, int count, int stride) { this.data = data; this.count = count; this.stride = stride; }
        public int count { get; }
        public int stride { get; }
        public bool IsValid() => valid;
        public void Dispose() { valid = false; data = null; }
        public void GetData(Array data) => GetData(data, 0, 0, data.Length);
        public void GetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            if (!valid) throw new InvalidOperationException("The GraphicsBuffer has been released.");
            if (data == null) throw new ArgumentNullException(nameof(data));
            int element = Marshal.SizeOf(data.GetType().GetElementType());
            long bytes = (long)count * element, src = (long)computeBufferStartIndex * element;
            if (managedBufferStartIndex < 0 || count < 0 || managedBufferStartIndex + count > data.Length || src < 0 || src + bytes > this.data.Length)
                throw new ArgumentOutOfRangeException(nameof(count), "Bad indices/count arguments (managed or compute buffer).");
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { Marshal.Copy(this.data, (int)src, handle.AddrOfPinnedObject() + managedBufferStartIndex * element, (int)bytes); }
            finally { handle.Free(); }
        }
    }

    public sealed class Mesh : Object
    {
        sealed class Shape { public string Name; public readonly List<(float Weight, Vector3[] V, Vector3[] N, Vector3[] T)> Frames = new(); }

        int vcount;
        VertexAttributeDescriptor[] attrs = Array.Empty<VertexAttributeDescriptor>();
        int[] offsets = Array.Empty<int>();
        int[] strides = new int[4];
        byte[][] streams = new byte[4][];
        IndexFormat ifmt;
        byte[] ib = Array.Empty<byte>();
        List<SubMeshDescriptor> subs = new() { new SubMeshDescriptor(0, 0) };
        Bounds box;
        Matrix4x4[] binds = Array.Empty<Matrix4x4>();
        byte[] perVertex = Array.Empty<byte>();
        BoneWeight1[] weights = Array.Empty<BoneWeight1>();
        List<Shape> shapes = new();

        public Mesh() { }

        // Object.Instantiate makes a shallow copy; this makes the clone own all its data.
        internal override void OnEngineCloned(Object original)
        {
            var m = (Mesh)original;
            vcount = m.vcount; attrs = (VertexAttributeDescriptor[])m.attrs.Clone(); offsets = (int[])m.offsets.Clone();
            strides = (int[])m.strides.Clone(); streams = new byte[4][]; for (int s = 0; s < 4; s++) streams[s] = (byte[])m.streams[s]?.Clone();
            ifmt = m.ifmt; ib = (byte[])m.ib.Clone(); subs = new List<SubMeshDescriptor>(m.subs); box = m.box;
            binds = (Matrix4x4[])m.binds.Clone(); perVertex = (byte[])m.perVertex.Clone(); weights = (BoneWeight1[])m.weights.Clone();
            shapes = new List<Shape>();
            foreach (var s in m.shapes)
            {
                var c = new Shape { Name = s.Name };
                foreach (var f in s.Frames) c.Frames.Add((f.Weight, (Vector3[])f.V.Clone(), (Vector3[])f.N.Clone(), (Vector3[])f.T.Clone()));
                shapes.Add(c);
            }
        }

        // ---- vertex layout ----
        public int vertexCount => vcount;
        public int vertexBufferCount { get { int n = 0; foreach (var a in attrs) n = Math.Max(n, a.stream + 1); return n; } }
        public VertexAttributeDescriptor[] GetVertexAttributes() => (VertexAttributeDescriptor[])attrs.Clone();

        static int FormatSize(VertexAttributeFormat f) => f switch
        {
            VertexAttributeFormat.Float32 or VertexAttributeFormat.UInt32 or VertexAttributeFormat.SInt32 => 4,
            VertexAttributeFormat.Float16 or VertexAttributeFormat.UNorm16 or VertexAttributeFormat.SNorm16 or VertexAttributeFormat.UInt16 or VertexAttributeFormat.SInt16 => 2,
            _ => 1
        };

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            if (vertexCount < 0) throw new ArgumentOutOfRangeException(nameof(vertexCount));
            Relayout(attributes ?? Array.Empty<VertexAttributeDescriptor>(), vertexCount);
        }

        void Relayout(VertexAttributeDescriptor[] layout, int count)
        {
            var sorted = (VertexAttributeDescriptor[])layout.Clone();
            Array.Sort(sorted, (a, b) => a.attribute.CompareTo(b.attribute));
            for (int i = 0; i < sorted.Length; i++)
            {
                var a = sorted[i];
                if (a.dimension < 1 || a.dimension > 4 || a.stream < 0 || a.stream > 3 || (int)a.format < 0 || (int)a.format > 11 || (int)a.attribute < 0 || (int)a.attribute > 13)
                    throw new ArgumentException("Invalid vertex attribute descriptor " + a);
                if (i > 0 && sorted[i - 1].attribute == a.attribute) throw new ArgumentException("Duplicate vertex attribute " + a.attribute);
            }
            var newOffsets = new int[sorted.Length]; var newStrides = new int[4];
            for (int i = 0; i < sorted.Length; i++) { newOffsets[i] = newStrides[sorted[i].stream]; newStrides[sorted[i].stream] += FormatSize(sorted[i].format) * sorted[i].dimension; }
            var newStreams = new byte[4][];
            for (int s = 0; s < 4; s++) if (newStrides[s] > 0) newStreams[s] = new byte[checked(count * newStrides[s])];
            int keep = Math.Min(count, vcount);
            for (int i = 0; i < sorted.Length; i++)
            {
                int old = Find(sorted[i].attribute); if (old < 0) continue;
                var o = attrs[old]; var n = sorted[i]; int dims = Math.Min(o.dimension, n.dimension);
                for (int v = 0; v < keep; v++)
                    for (int c = 0; c < dims; c++)
                    {
                        int src = v * strides[o.stream] + offsets[old] + c * FormatSize(o.format);
                        int dst = v * newStrides[n.stream] + newOffsets[i] + c * FormatSize(n.format);
                        if (o.format == n.format) Buffer.BlockCopy(streams[o.stream], src, newStreams[n.stream], dst, FormatSize(o.format));
                        else WriteComp(newStreams[n.stream], dst, n.format, ReadComp(streams[o.stream], src, o.format));
                    }
            }
            attrs = sorted; offsets = newOffsets; strides = newStrides; streams = newStreams; vcount = count;
        }

        int Find(VertexAttribute a) { for (int i = 0; i < attrs.Length; i++) if (attrs[i].attribute == a) return i; return -1; }

        static double ReadComp(byte[] b, int p, VertexAttributeFormat f) => f switch
        {
            VertexAttributeFormat.Float32 => BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(p)),
            VertexAttributeFormat.Float16 => (double)BinaryPrimitives.ReadHalfLittleEndian(b.AsSpan(p)),
            VertexAttributeFormat.UNorm8 => b[p] / 255.0,
            VertexAttributeFormat.SNorm8 => Math.Max((sbyte)b[p] / 127.0, -1),
            VertexAttributeFormat.UNorm16 => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p)) / 65535.0,
            VertexAttributeFormat.SNorm16 => Math.Max(BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(p)) / 32767.0, -1),
            VertexAttributeFormat.UInt8 => b[p],
            VertexAttributeFormat.SInt8 => (sbyte)b[p],
            VertexAttributeFormat.UInt16 => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p)),
            VertexAttributeFormat.SInt16 => BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(p)),
            VertexAttributeFormat.UInt32 => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p)),
            _ => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(p)),
        };

        static void WriteComp(byte[] b, int p, VertexAttributeFormat f, double v)
        {
            double Clamp(double x, double lo, double hi) => double.IsNaN(x) ? 0 : Math.Min(hi, Math.Max(lo, x));
            switch (f)
            {
                case VertexAttributeFormat.Float32: BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(p), (float)v); break;
                case VertexAttributeFormat.Float16: BinaryPrimitives.WriteHalfLittleEndian(b.AsSpan(p), (Half)v); break;
                case VertexAttributeFormat.UNorm8: b[p] = (byte)Math.Round(Clamp(v, 0, 1) * 255); break;
                case VertexAttributeFormat.SNorm8: b[p] = (byte)(sbyte)Math.Round(Clamp(v, -1, 1) * 127); break;
                case VertexAttributeFormat.UNorm16: BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(p), (ushort)Math.Round(Clamp(v, 0, 1) * 65535)); break;
                case VertexAttributeFormat.SNorm16: BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(p), (short)Math.Round(Clamp(v, -1, 1) * 32767)); break;
                case VertexAttributeFormat.UInt8: b[p] = (byte)Clamp(Math.Round(v), 0, 255); break;
                case VertexAttributeFormat.SInt8: b[p] = (byte)(sbyte)Clamp(Math.Round(v), -128, 127); break;
                case VertexAttributeFormat.UInt16: BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(p), (ushort)Clamp(Math.Round(v), 0, 65535)); break;
                case VertexAttributeFormat.SInt16: BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(p), (short)Clamp(Math.Round(v), -32768, 32767)); break;
                case VertexAttributeFormat.UInt32: BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(p), (uint)Clamp(Math.Round(v), 0, uint.MaxValue)); break;
                default: BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(p), (int)Clamp(Math.Round(v), int.MinValue, int.MaxValue)); break;
            }
        }

        // Reads one attribute as 4-component values (missing components are 0); null when the mesh lacks it.
        Vector4[] ReadAttr(VertexAttribute attribute)
        {
            int i = Find(attribute); if (i < 0) return null;
            var a = attrs[i]; var result = new Vector4[vcount]; int size = FormatSize(a.format); var c = new float[4];
            for (int v = 0; v < vcount; v++)
            {
                int p = v * strides[a.stream] + offsets[i];
                for (int k = 0; k < 4; k++) c[k] = k < a.dimension ? (float)ReadComp(streams[a.stream], p + k * size, a.format) : 0;
                result[v] = new Vector4(c[0], c[1], c[2], c[3]);
            }
            return result;
        }

        // Writes one attribute; an empty array removes it. Position may change the vertex count.
        void WriteAttr(VertexAttribute attribute, int count, int dimension, VertexAttributeFormat format, Func<int, Vector4> get, string what)
        {
            int i = Find(attribute);
            if (count == 0 && attribute != VertexAttribute.Position)
            {
                if (i >= 0) { var rest = new List<VertexAttributeDescriptor>(attrs); rest.RemoveAt(i); Relayout(rest.ToArray(), vcount); }
                return;
            }
            if (attribute != VertexAttribute.Position && count != vcount)
            {
                Debug.LogError($"Mesh.{what} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return;
            }
            if (i < 0 || attrs[i].dimension != dimension || attrs[i].format != format || count != vcount)
            {
                var layout = new List<VertexAttributeDescriptor>(attrs);
                var d = new VertexAttributeDescriptor(attribute, format, dimension, i < 0 ? 0 : attrs[i].stream);
                if (i < 0) layout.Add(d); else layout[i] = d;
                Relayout(layout.ToArray(), count);
                i = Find(attribute);
            }
            var a = attrs[i]; int size = FormatSize(a.format);
            for (int v = 0; v < vcount; v++)
            {
                var x = get(v); int p = v * strides[a.stream] + offsets[i];
                for (int k = 0; k < a.dimension; k++) WriteComp(streams[a.stream], p + k * size, a.format, x[k]);
            }
        }

        static T[] Map<T>(Vector4[] values, Func<Vector4, T> f) { if (values == null) return Array.Empty<T>(); var r = new T[values.Length]; for (int i = 0; i < r.Length; i++) r[i] = f(values[i]); return r; }

        public Vector3[] vertices
        {
            get => Map(ReadAttr(VertexAttribute.Position), v => new Vector3(v.x, v.y, v.z));
            set { var a = value ?? Array.Empty<Vector3>(); WriteAttr(VertexAttribute.Position, a.Length, 3, VertexAttributeFormat.Float32, i => new Vector4(a[i].x, a[i].y, a[i].z, 0), "vertices"); }
        }
        public Vector3[] normals
        {
            get => Map(ReadAttr(VertexAttribute.Normal), v => new Vector3(v.x, v.y, v.z));
            set { var a = value ?? Array.Empty<Vector3>(); WriteAttr(VertexAttribute.Normal, a.Length, 3, VertexAttributeFormat.Float32, i => new Vector4(a[i].x, a[i].y, a[i].z, 0), "normals"); }
        }
        public Vector4[] tangents
        {
            get => Map(ReadAttr(VertexAttribute.Tangent), v => v);
            set { var a = value ?? Array.Empty<Vector4>(); WriteAttr(VertexAttribute.Tangent, a.Length, 4, VertexAttributeFormat.Float32, i => a[i], "tangents"); }
        }
        public Color32[] colors32
        {
            get => Map(ReadAttr(VertexAttribute.Color), v => new Color32(ToByte(v.x), ToByte(v.y), ToByte(v.z), ToByte(v.w)));
            set { var a = value ?? Array.Empty<Color32>(); WriteAttr(VertexAttribute.Color, a.Length, 4, VertexAttributeFormat.UNorm8, i => new Vector4(a[i].r / 255f, a[i].g / 255f, a[i].b / 255f, a[i].a / 255f), "colors32"); }
        }
        static byte ToByte(float f) => (byte)Math.Round(Math.Clamp(f, 0f, 1f) * 255f);
        public Vector2[] uv
        {
            get => Map(ReadAttr(VertexAttribute.TexCoord0), v => new Vector2(v.x, v.y));
            set { var a = value ?? Array.Empty<Vector2>(); WriteAttr(VertexAttribute.TexCoord0, a.Length, 2, VertexAttributeFormat.Float32, i => new Vector4(a[i].x, a[i].y, 0, 0), "uv"); }
        }
        static VertexAttribute Channel(int channel)
        {
            if (channel < 0 || channel > 7) throw new ArgumentOutOfRangeException(nameof(channel), "The uv index is invalid. Must be in the range 0 to 7.");
            return VertexAttribute.TexCoord0 + channel;
        }
        public void GetUVs(int channel, List<Vector4> uvs)
        {
            if (uvs == null) throw new ArgumentNullException(nameof(uvs));
            uvs.Clear(); var v = ReadAttr(Channel(channel)); if (v != null) uvs.AddRange(v);
        }
        public void SetUVs(int channel, Vector4[] uvs)
        { var a = uvs ?? Array.Empty<Vector4>(); WriteAttr(Channel(channel), a.Length, 4, VertexAttributeFormat.Float32, i => a[i], "uv" + (channel + 1)); }

        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (stream < 0 || stream > 3 || streams[stream] == null) throw new ArgumentOutOfRangeException(nameof(stream), "Stream " + stream + " has no vertex data; call SetVertexBufferParams first.");
            var bytes = MemoryMarshal.AsBytes(data.AsSpan());
            int size = Marshal.SizeOf<T>();
            if (dataStart < 0 || count < 0 || meshBufferStart < 0 || dataStart + count > data.Length || (long)(meshBufferStart + count) * size > streams[stream].Length)
                throw new ArgumentOutOfRangeException(nameof(count), "Bad start/count arguments (data or mesh buffer).");
            bytes.Slice(dataStart * size, count * size).CopyTo(streams[stream].AsSpan(meshBufferStart * size));
        }

        /// <summary>
        /// Unity's GetVertexBuffer gives direct access to the mesh's own GPU vertex buffer. This
        /// stub instead returns a copy of the stream taken at call time, so later changes to the
        /// mesh never reach the returned buffer.
        /// </summary>
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index < 0 || index >= vertexBufferCount) throw new ArgumentOutOfRangeException(nameof(index), "Vertex buffer index " + index + " out of bounds.");
            return new GraphicsBuffer((byte[])(streams[index] ?? Array.Empty<byte>()).Clone(), vcount, strides[index]);
        }

        // ---- indices ----
        int IndexSize => ifmt == IndexFormat.UInt32 ? 4 : 2;
        int IndexTotal => ib.Length / IndexSize;
        int Index(int i) => ifmt == IndexFormat.UInt32 ? (int)BinaryPrimitives.ReadUInt32LittleEndian(ib.AsSpan(i * 4)) : BinaryPrimitives.ReadUInt16LittleEndian(ib.AsSpan(i * 2));
        static byte[] Encode(IReadOnlyList<int> values, IndexFormat f)
        {
            var r = new byte[values.Count * (f == IndexFormat.UInt32 ? 4 : 2)];
            for (int i = 0; i < values.Count; i++)
                if (f == IndexFormat.UInt32) BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(i * 4), (uint)values[i]);
                else BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(i * 2), (ushort)values[i]);
            return r;
        }
        int[] AllIndices() { var r = new int[IndexTotal]; for (int i = 0; i < r.Length; i++) r[i] = Index(i); return r; }

        public IndexFormat indexFormat
        {
            get => ifmt;
            set
            {
                if (value == ifmt) return;
                var all = AllIndices();
                if (value == IndexFormat.UInt16) foreach (int x in all) if (x > 65535) { Debug.LogError("Mesh.indexFormat: the mesh has indices above 65535 and cannot use a 16 bit index buffer."); return; }
                ifmt = value; ib = Encode(all, value);
            }
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            if (indexCount < 0) throw new ArgumentOutOfRangeException(nameof(indexCount));
            var all = AllIndices(); var kept = new int[indexCount];
            Array.Copy(all, kept, Math.Min(all.Length, indexCount));
            ifmt = format; ib = Encode(kept, format);
        }

        /// <summary>
        /// The flags argument is ignored, and the written indices are never checked against
        /// vertexCount. Unity validates index data by default unless
        /// MeshUpdateFlags.DontValidateIndices is passed.
        /// </summary>
        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            var bytes = MemoryMarshal.AsBytes(data.AsSpan());
            int size = Marshal.SizeOf<T>();
            if (dataStart < 0 || count < 0 || meshBufferStart < 0 || dataStart + count > data.Length || (long)(meshBufferStart + count) * size > ib.Length)
                throw new ArgumentOutOfRangeException(nameof(count), "Bad start/count arguments (data or index buffer).");
            bytes.Slice(dataStart * size, count * size).CopyTo(ib.AsSpan(meshBufferStart * size));
        }

        /// <summary>
        /// Like GetVertexBuffer, this returns a snapshot of the index bytes, not Unity's direct
        /// handle on the mesh's GPU index buffer.
        /// </summary>
        public GraphicsBuffer GetIndexBuffer() => new GraphicsBuffer((byte[])ib.Clone(), IndexTotal, IndexSize);

        // ---- sub-meshes ----
        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                if (value < subs.Count)
                {
                    subs.RemoveRange(value, subs.Count - value);
                    int end = 0; foreach (var s in subs) end = Math.Max(end, s.indexStart + s.indexCount);
                    if (end * IndexSize < ib.Length) Array.Resize(ref ib, end * IndexSize);
                }
                while (subs.Count < value) subs.Add(new SubMeshDescriptor(IndexTotal, 0));
            }
        }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            if (index < 0 || index >= subs.Count) throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            return subs[index];
        }

        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (index < 0 || index >= subs.Count) throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            if (desc.indexStart < 0 || desc.indexCount < 0 || desc.indexStart + desc.indexCount > IndexTotal)
                throw new ArgumentException("Bad SubMesh index range (indexStart " + desc.indexStart + ", indexCount " + desc.indexCount + ", index buffer size " + IndexTotal + ")");
            // Only DontRecalculateBounds is honoured here. Indices in the range are not checked
            // against vertexCount, even without DontValidateIndices, unlike Unity's default
            // validation.
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) { desc = Measure(desc); subs[index] = desc; RecalculateMeshBounds(); }
            else subs[index] = desc;
        }

        public uint GetIndexCount(int submesh) => (uint)GetSubMesh(submesh).indexCount;

        int[] GetIndices(int submesh)
        {
            var d = GetSubMesh(submesh); var r = new int[d.indexCount];
            for (int i = 0; i < r.Length; i++) r[i] = Index(d.indexStart + i) + d.baseVertex;
            return r;
        }
        public int[] GetTriangles(int submesh)
        {
            if (GetSubMesh(submesh).topology != MeshTopology.Triangles) { Debug.LogError("Failed getting triangles. Submesh topology is not triangles."); return Array.Empty<int>(); }
            return GetIndices(submesh);
        }

        public int[] triangles
        {
            get { var r = new List<int>(); for (int i = 0; i < subs.Count; i++) if (subs[i].topology == MeshTopology.Triangles) r.AddRange(GetIndices(i)); return r.ToArray(); }
            set { var t = value ?? Array.Empty<int>(); if (!CheckIndices(t, 0, 3, "triangles")) return; ib = Array.Empty<byte>(); subs = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) }; Replace(0, t, MeshTopology.Triangles, 0, true); }
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            var t = triangles ?? Array.Empty<int>();
            if (submesh < 0 || submesh >= subs.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            if (!CheckIndices(t, baseVertex, 3, "SetTriangles")) return;
            Replace(submesh, t, MeshTopology.Triangles, baseVertex, calculateBounds);
        }


        bool CheckIndices(int[] t, int baseVertex, int per, string what)
        {
            if (t.Length % per != 0) { Debug.LogError($"Mesh.{what}: the number of supplied indices must be a multiple of {per}."); return false; }
            foreach (int x in t)
                if (x < 0 || x + baseVertex >= vcount) { Debug.LogError($"Mesh.{what}: the supplied indices refer to out of bounds vertices."); return false; }
                else if (ifmt == IndexFormat.UInt16 && x > 65535) { Debug.LogError($"Mesh.{what}: index {x} does not fit the 16 bit index format."); return false; }
            return true;
        }

        // Rebuilds the index buffer with every sub-mesh stored contiguously, one list replaced.
        void Replace(int submesh, int[] values, MeshTopology topology, int baseVertex, bool calculateBounds)
        {
            var all = new List<int>(); var list = new List<SubMeshDescriptor>();
            for (int s = 0; s < subs.Count; s++)
            {
                var d = subs[s]; int start = all.Count;
                if (s == submesh) { all.AddRange(values); d.topology = topology; d.baseVertex = baseVertex; d.indexCount = values.Length; }
                else for (int i = 0; i < d.indexCount; i++) all.Add(Index(d.indexStart + i));
                d.indexStart = start; list.Add(d);
            }
            ib = Encode(all, ifmt); subs = list;
            subs[submesh] = Measure(subs[submesh]);
            if (calculateBounds) RecalculateMeshBounds();
        }

        SubMeshDescriptor Measure(SubMeshDescriptor d)
        {
            var pos = ReadAttr(VertexAttribute.Position);
            int lo = int.MaxValue, hi = -1;
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue); var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            for (int i = 0; i < d.indexCount; i++)
            {
                int v = Index(d.indexStart + i) + d.baseVertex; lo = Math.Min(lo, v); hi = Math.Max(hi, v);
                if (pos != null && v >= 0 && v < pos.Length) Grow(ref min, ref max, pos[v]);
            }
            d.firstVertex = hi < 0 ? 0 : lo; d.vertexCount = hi < 0 ? 0 : hi - lo + 1; d.bounds = Box(min, max);
            return d;
        }

        static void Grow(ref Vector3 min, ref Vector3 max, Vector4 p)
        {
            min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
            max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
        }
        static Bounds Box(Vector3 min, Vector3 max) => min.x > max.x ? new Bounds(new Vector3(0, 0, 0), new Vector3(0, 0, 0))
            : new Bounds(new Vector3((min.x + max.x) * .5f, (min.y + max.y) * .5f, (min.z + max.z) * .5f), new Vector3(max.x - min.x, max.y - min.y, max.z - min.z));

        void RecalculateMeshBounds()
        {
            var pos = ReadAttr(VertexAttribute.Position);
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue); var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            if (pos != null) foreach (var p in pos) Grow(ref min, ref max, p);
            box = Box(min, max);
        }

        public void RecalculateBounds() { for (int s = 0; s < subs.Count; s++) subs[s] = Measure(subs[s]); RecalculateMeshBounds(); }

        public Bounds bounds { get => box; set => box = value; }

        // ---- skinning ----
        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])binds.Clone();
            set => binds = value == null ? Array.Empty<Matrix4x4>() : (Matrix4x4[])value.Clone();
        }

        public void SetBoneWeights(NativeArray<byte> bonesPerVertex, NativeArray<BoneWeight1> weights)
        {
            var counts = bonesPerVertex.ToArray(); var all = weights.ToArray();
            if (counts.Length != 0 && counts.Length != vcount) throw new ArgumentException("bonesPerVertex size (" + counts.Length + ") must match the mesh vertex count (" + vcount + ").");
            long sum = 0; foreach (byte c in counts) sum += c;
            if (sum != all.Length) throw new ArgumentException("The sum of bonesPerVertex (" + sum + ") must match the weights array size (" + all.Length + ").");
            perVertex = counts; this.weights = all;
        }
        /// <summary>
        /// Unity returns arrays that point into the mesh's own bone data, which must not be
        /// disposed. This stub returns freshly allocated Temp copies that the caller owns, and
        /// later SetBoneWeights calls leave them unchanged.
        /// </summary>
        public NativeArray<byte> GetBonesPerVertex() => new NativeArray<byte>((byte[])perVertex.Clone(), Allocator.Temp);
        public NativeArray<BoneWeight1> GetAllBoneWeights() => new NativeArray<BoneWeight1>((BoneWeight1[])weights.Clone(), Allocator.Temp);

        // ---- blend shapes ----
        public int blendShapeCount => shapes.Count;
        Shape ShapeAt(int i) => i >= 0 && i < shapes.Count ? shapes[i] : throw new ArgumentOutOfRangeException("shapeIndex", "Shape index " + i + " out of bounds (blendShapeCount " + shapes.Count + ").");
        public string GetBlendShapeName(int shapeIndex) => ShapeAt(shapeIndex).Name;
        public int GetBlendShapeFrameCount(int shapeIndex) => ShapeAt(shapeIndex).Frames.Count;
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex)
        {
            var s = ShapeAt(shapeIndex);
            if (frameIndex < 0 || frameIndex >= s.Frames.Count) throw new ArgumentOutOfRangeException(nameof(frameIndex));
            return s.Frames[frameIndex].Weight;
        }
        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var s = ShapeAt(shapeIndex);
            if (frameIndex < 0 || frameIndex >= s.Frames.Count) throw new ArgumentOutOfRangeException(nameof(frameIndex));
            var f = s.Frames[frameIndex];
            void Copy(Vector3[] src, Vector3[] dst) { if (dst == null) return; if (dst.Length < src.Length) throw new ArgumentException("Blend shape delta arrays must be at least vertexCount long."); Array.Copy(src, dst, src.Length); }
            Copy(f.V, deltaVertices); Copy(f.N, deltaNormals); Copy(f.T, deltaTangents);
        }
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (deltaVertices == null || deltaVertices.Length != vcount) throw new ArgumentException("Mesh.AddBlendShapeFrame: deltaVertices must have vertexCount elements.");
            if ((deltaNormals != null && deltaNormals.Length != vcount) || (deltaTangents != null && deltaTangents.Length != vcount))
                throw new ArgumentException("Mesh.AddBlendShapeFrame: delta normals/tangents must be null or have vertexCount elements.");
            var s = shapes.Find(x => x.Name == shapeName);
            if (s == null) shapes.Add(s = new Shape { Name = shapeName });
            else if (s.Frames.Count > 0 && frameWeight <= s.Frames[^1].Weight) throw new ArgumentException("Mesh.AddBlendShapeFrame: frame weight must be greater than the previous frame's weight.");
            s.Frames.Add((frameWeight, (Vector3[])deltaVertices.Clone(), (Vector3[])(deltaNormals?.Clone() ?? new Vector3[vcount]), (Vector3[])(deltaTangents?.Clone() ?? new Vector3[vcount])));
        }

    }
}
