// Stand-in for the geometry library's mesh builder (library not available here).
using System;
using System.Collections.Generic;

namespace g3
{
    public class DMesh3Builder
    {
        // Appends a triangle; a triangle that would make an edge non-manifold gets its own copies of its vertices.
        internal static int AppendTriangle(DMesh3 m, int i, int j, int k, int g, bool duplicate)
        {
            int t = m.AppendTriangle(i, j, k, g);
            if (t == DMesh3.NonManifoldID && duplicate)
                t = m.AppendTriangle(m.AppendVertex(m, i), m.AppendVertex(m, j), m.AppendVertex(m, k), g);
            return t;
        }

        static List<double> Flatten<T>(IEnumerable<T> items)
        {
            List<double> r = new List<double>();
            if (items == null) return r;
            foreach (T it in items)
            {
                object o = it;
                switch (o)
                {
                    case Vector3d v: r.Add(v.x); r.Add(v.y); r.Add(v.z); break;
                    case Vector3f v: r.Add(v.x); r.Add(v.y); r.Add(v.z); break;
                    case Index3i v: r.Add(v.a); r.Add(v.b); r.Add(v.c); break;
                    case UnityEngine.Vector3 v: r.Add(v.x); r.Add(v.y); r.Add(v.z); break;
                    default: r.Add(Convert.ToDouble(o)); break;
                }
            }
            return r;
        }

        public static DMesh3 Build<VType, TType, NType>(IEnumerable<VType> Vertices, IEnumerable<TType> Triangles, IEnumerable<NType> Normals = null, IEnumerable<int> TriGroups = null)
        {
            List<double> v = Flatten(Vertices), t = Flatten(Triangles), n = Flatten(Normals);
            bool hasN = n.Count > 0 && n.Count == v.Count;
            List<int> groups = TriGroups == null ? null : new List<int>(TriGroups);
            DMesh3 m = new DMesh3(hasN, false, false, groups != null);
            for (int i = 0; i + 2 < v.Count; i += 3)
            {
                NewVertexInfo vi = new NewVertexInfo(new Vector3d(v[i], v[i + 1], v[i + 2]));
                if (hasN) { vi.bHaveN = true; vi.n = new Vector3f((float)n[i], (float)n[i + 1], (float)n[i + 2]); }
                m.AppendVertex(vi);
            }
            for (int i = 0, ti = 0; i + 2 < t.Count; i += 3, ti++)
                AppendTriangle(m, (int)t[i], (int)t[i + 1], (int)t[i + 2], groups != null && ti < groups.Count ? groups[ti] : -1, true);
            return m;
        }
    }
}
