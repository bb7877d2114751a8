// Stand-in for the Unity engine, written for this project: Unity.Collections.NativeArray<T> backed by a managed array.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        T[] m_Buffer;
        int m_Offset, m_Length;
        /// <summary>
        /// The allocator and options are ignored, and the buffer is always a fresh zeroed managed
        /// array. This holds even for UninitializedMemory, where Unity leaves the contents
        /// unspecified.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            m_Buffer = new T[length]; m_Offset = 0; m_Length = length;
        }
        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            m_Buffer = (T[])array.Clone(); m_Offset = 0; m_Length = array.Length;
        }

        public bool IsCreated => m_Buffer != null;
        public int Length => m_Length;
        internal Span<T> AsSpanInternal() => m_Buffer == null ? Span<T>.Empty : new Span<T>(m_Buffer, m_Offset, m_Length);
        public void Dispose() { m_Buffer = null; m_Length = 0; }
        public T[] ToArray() => AsSpanInternal().ToArray();
        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < m_Length; i++) yield return m_Buffer[m_Offset + i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public bool Equals(NativeArray<T> other) => ReferenceEquals(m_Buffer, other.m_Buffer) && m_Offset == other.m_Offset && m_Length == other.m_Length;
        public override bool Equals(object obj) => obj is NativeArray<T> o && Equals(o);
        public override int GetHashCode() => (m_Buffer?.GetHashCode() ?? 0) ^ m_Offset ^ (m_Length << 8);
    }
}
