// Stand-in for the geometry library's small containers and index maps (library not available here).
using System;
using System.Collections;
using System.Collections.Generic;

namespace g3
{
    public class DVector<T> : IEnumerable<T>
    {
        T[] data;
        int size;
        public DVector() { data = new T[16]; }
        public DVector(DVector<T> copy) { data = (T[])copy.data.Clone(); size = copy.size; }
        public DVector(T[] init) { data = (T[])init.Clone(); size = init.Length; }
        public int Length { get { return size; } }
        public T this[int i]
        {
            get { return data[i]; }
            // Setting an index at or past Length grows Length in this stub; the library's DVector
            // indexer does not resize, and its Insert is what grows the vector.
            set { if (i >= size) Resize(i + 1); data[i] = value; }
        }
        void Grow(int n)
        {
            if (n <= data.Length) return;
            int cap = Math.Max(n, Math.Max(16, data.Length * 2));
            Array.Resize(ref data, cap);
        }
        public void Resize(int n) { Grow(n); if (n < size) Array.Clear(data, n, size - n); size = n; }
        public void Add(T v) { Grow(size + 1); data[size++] = v; }
        public void Insert(T v, int i) { this[i] = v; }
        public void Clear() { Array.Clear(data, 0, size); size = 0; }
        public T[] ToArray() { T[] r = new T[size]; Array.Copy(data, r, size); return r; }
        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < size; i++) yield return data[i]; }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    // Allocates ids, keeps freed ids on a free list for reuse; freed ids are invalid until reused.
    public class IdPool
    {
        List<bool> used = new List<bool>();
        Stack<int> free = new Stack<int>();
        int count;
        public IdPool() { }
        public IdPool(IdPool copy) { used = new List<bool>(copy.used); free = new Stack<int>(new Stack<int>(copy.free)); count = copy.count; }
        public int Count { get { return count; } }
        public int Max { get { return used.Count; } }
        public bool IsCompact { get { return count == used.Count; } }
        public bool IsValid(int id) { return id >= 0 && id < used.Count && used[id]; }
        public int Allocate()
        {
            count++;
            while (free.Count > 0) { int id = free.Pop(); if (!used[id]) { used[id] = true; return id; } }
            used.Add(true); return used.Count - 1;
        }
        public void AllocateAt(int id)
        {
            while (used.Count <= id) { used.Add(false); free.Push(used.Count - 1); }
            if (!used[id]) { used[id] = true; count++; }
        }
        public void Free(int id) { if (!IsValid(id)) return; used[id] = false; free.Push(id); count--; }
        public IEnumerable<int> Indices() { for (int i = 0; i < used.Count; i++) if (used[i]) yield return i; }
    }

    public interface IIndexMap
    {
        int this[int index] { get; }
    }

    public class IndexMap : IIndexMap
    {
        int[] map;
        public int InvalidIndex = int.MinValue;
        public IndexMap(int MaxIndex) { Init(MaxIndex); }
        void Init(int n) { map = new int[Math.Max(0, n)]; for (int i = 0; i < map.Length; i++) map[i] = int.MinValue; }
        public int MaxIndex { get { return map == null ? 0 : map.Length; } }
        public void SetMap(int fromIndex, int toIndex)
        {
            if (fromIndex >= map.Length) { int old = map.Length; Array.Resize(ref map, Math.Max(fromIndex + 1, old * 2)); for (int i = old; i < map.Length; i++) map[i] = InvalidIndex; }
            map[fromIndex] = toIndex;
        }
        public bool Contains(int index) { return (index >= 0 && index < map.Length && map[index] != InvalidIndex); }
        public int this[int index]
        {
            get { return index >= 0 && index < map.Length ? map[index] : InvalidIndex; }
            set { SetMap(index, value); }
        }
    }

    public interface IPointSet
    {
        int VertexCount { get; }
        int MaxVertexID { get; }
        bool HasVertexNormals { get; }
        bool HasVertexColors { get; }
        Vector3d GetVertex(int i);
        Vector3f GetVertexNormal(int i);
        Vector3f GetVertexColor(int i);
        bool IsVertex(int vID);
        IEnumerable<int> VertexIndices();
        int Timestamp { get; }
    }

    public enum MeshResult
    {
        Ok = 0,
        Failed_NotAVertex = 1,
        Failed_NotATriangle = 2,
        Failed_NotAnEdge = 3,
        Failed_BrokenTopology = 10,
        Failed_HitValenceLimit = 11,
        Failed_IsBoundaryEdge = 20,
        Failed_FlippedEdgeExists = 21,
        Failed_IsBowtieVertex = 22,
        Failed_InvalidNeighbourhood = 23,
        Failed_FoundDuplicateTriangle = 24,
        Failed_CollapseTetrahedron = 25,
        Failed_CollapseTriangle = 26,
        Failed_NotABoundaryEdge = 27,
        Failed_SameOrientation = 28,
        Failed_WouldCreateBowtie = 30,
        Failed_VertexAlreadyExists = 31,
        Failed_CannotAllocateVertex = 32,
        Failed_WouldCreateNonmanifoldEdge = 50,
        Failed_TriangleAlreadyExists = 51,
        Failed_CannotAllocateTriangle = 52,
        Failed_UnrecoverableError = 1000
    }

    public struct NewVertexInfo
    {
        public Vector3d v;
        public Vector3f n, c;
        public Vector2f uv;
        public bool bHaveN, bHaveUV, bHaveC;
        public NewVertexInfo(Vector3d v) { this.v = v; n = c = Vector3f.Zero; uv = Vector2f.Zero; bHaveN = bHaveC = bHaveUV = false; }
        public NewVertexInfo(Vector3d v, Vector3f n) : this(v) { this.n = n; bHaveN = true; }
        public NewVertexInfo(Vector3d v, Vector3f n, Vector3f c) : this(v, n) { this.c = c; bHaveC = true; }
        public NewVertexInfo(Vector3d v, Vector3f n, Vector3f c, Vector2f uv) : this(v, n, c) { this.uv = uv; bHaveUV = true; }
    }
}
