// Stand-in for the geometry library's mesh file reading and writing, STL and OBJ (and PLY reading) (library not available here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace g3
{
    public enum IOCode
    {
        Ok = 0,
        FileAccessError = 1,
        UnknownFormatError = 2,
        FormatNotSupportedError = 3,
        InvalidFilenameError = 4,
        FileParsingError = 100,
        GarbageDataError = 101,
        GenericReaderError = 102,
        GenericReaderWarning = 103,
        WriterError = 200
    }

    public struct IOReadResult
    {
        public IOCode code;
        public string message;
        public IOReadResult(IOCode r, string s) { code = r; message = s; if (message == "") message = "(no message)"; }
        public static readonly IOReadResult Ok = new IOReadResult(IOCode.Ok, "");
    }

    public struct IOWriteResult
    {
        public IOCode code;
        public string message;
        public IOWriteResult(IOCode r, string s) { code = r; message = s; if (message == "") message = "(no message)"; }
        public static readonly IOWriteResult Ok = new IOWriteResult(IOCode.Ok, "");
    }

    public struct WriteOptions
    {
        public bool bWriteBinary, bPerVertexNormals, bPerVertexColors, bWriteGroups, bPerVertexUVs, bCombineMeshes;
        public int RealPrecisionDigits;
        public static readonly WriteOptions Defaults = new WriteOptions()
        {
            bWriteBinary = false, bPerVertexNormals = false, bPerVertexColors = false, bWriteGroups = false,
            bPerVertexUVs = false, bCombineMeshes = false, RealPrecisionDigits = 15
        };
    }

    public class WriteMesh
    {
        public DMesh3 Mesh;
        public string Name;
        public WriteMesh(DMesh3 mesh, string name = "") { Mesh = mesh; Name = name; }
    }

    public static class StandardMeshReader
    {
        public static (DMesh3, IOReadResult) ReadMesh(string sFilename)
        {
            string ext = Path.GetExtension(sFilename ?? "").ToLowerInvariant();
            // This stub reads only .stl, .obj and .ply; the library's reader also opens .off and
            // its own .g3mesh files, which here give UnknownFormatError instead of a mesh.
            if (ext != ".stl" && ext != ".obj" && ext != ".ply")
                return (null, new IOReadResult(IOCode.UnknownFormatError, "format " + ext + " is not supported"));
            byte[] data;
            try { data = File.ReadAllBytes(sFilename); }
            catch (Exception e) { return (null, new IOReadResult(IOCode.FileAccessError, "cannot open file " + sFilename + " : " + e.Message)); }
            try
            {
                DMesh3 m = ext == ".stl" ? STLReader.Read(data) : ext == ".ply" ? PLYReader.Read(data) : OBJReader.Read(Encoding.UTF8.GetString(data));
                return (m, IOReadResult.Ok);
            }
            catch (Exception e) { return (null, new IOReadResult(IOCode.FileParsingError, e.Message)); }
        }
    }

    public static class STLReader
    {
        public static DMesh3 Read(byte[] data)
        {
            List<Vector3f> tri = new List<Vector3f>();
            bool binary = true;
            if (data.Length >= 84)
            {
                uint n = BitConverter.ToUInt32(data, 80);
                if ((long)84 + 50L * n != data.Length) binary = IsNotAscii(data);
            }
            else binary = false;
            if (binary)
            {
                uint n = BitConverter.ToUInt32(data, 80);
                for (long i = 0; i < n; i++)
                {
                    int o = (int)(84 + 50 * i + 12);
                    if (o + 36 > data.Length) break;
                    for (int k = 0; k < 3; k++)
                        tri.Add(new Vector3f(BitConverter.ToSingle(data, o + 12 * k), BitConverter.ToSingle(data, o + 12 * k + 4), BitConverter.ToSingle(data, o + 12 * k + 8)));
                }
            }
            else
            {
                string text = Encoding.ASCII.GetString(data);
                string[] tok = text.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                List<Vector3f> facet = new List<Vector3f>();
                for (int i = 0; i < tok.Length; i++)
                {
                    string t = tok[i].ToLowerInvariant();
                    if (t == "vertex" && i + 3 < tok.Length)
                    {
                        facet.Add(new Vector3f(ParseF(tok[i + 1]), ParseF(tok[i + 2]), ParseF(tok[i + 3])));
                        i += 3;
                    }
                    else if (t == "endloop")
                    {
                        for (int k = 1; k + 1 < facet.Count; k++) { tri.Add(facet[0]); tri.Add(facet[k]); tri.Add(facet[k + 1]); }
                        facet.Clear();
                    }
                }
            }
            return BuildMerged(tri);
        }
        static bool IsNotAscii(byte[] data)
        {
            int n = Math.Min(data.Length, 512);
            string head = Encoding.ASCII.GetString(data, 0, Math.Min(5, data.Length)).ToLowerInvariant();
            if (head != "solid") return true;
            for (int i = 0; i < n; i++) if (data[i] == 0 || data[i] > 127) return true;
            return false;
        }
        static float ParseF(string s) { return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }

        // Coincident corners (exactly equal float coordinates) become one vertex, so the mesh is connected.
        static DMesh3 BuildMerged(List<Vector3f> tri)
        {
            DMesh3 m = new DMesh3(false, false, false, false);
            Dictionary<Vector3f, int> map = new Dictionary<Vector3f, int>();
            int[] ids = new int[3];
            for (int i = 0; i + 2 < tri.Count; i += 3)
            {
                for (int k = 0; k < 3; k++)
                {
                    Vector3f p = tri[i + k];
                    if (!map.TryGetValue(p, out int id)) { id = m.AppendVertex(new Vector3d(p.x, p.y, p.z)); map[p] = id; }
                    ids[k] = id;
                }
                if (ids[0] == ids[1] || ids[1] == ids[2] || ids[0] == ids[2]) continue;
                DMesh3Builder.AppendTriangle(m, ids[0], ids[1], ids[2], -1, true);
            }
            foreach (int v in new List<int>(m.VertexIndices()))
                if (m.GetVtxEdgeCount(v) == 0) m.RemoveVertex(v, false);
            if (!m.IsCompact) m = new DMesh3(m, true);
            return m;
        }
    }

    public static class OBJReader
    {
        public static DMesh3 Read(string text)
        {
            List<Vector3d> pos = new List<Vector3d>();
            List<Vector3f> col = new List<Vector3f>();
            List<int[]> faces = new List<int[]>();
            List<int> fgroups = new List<int>();
            Dictionary<string, int> groupIds = new Dictionary<string, int>();
            int curGroup = -1;
            bool hasColors = true;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] t = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (t[0] == "v")
                {
                    pos.Add(new Vector3d(P(t[1]), P(t[2]), P(t[3])));
                    if (t.Length >= 7) col.Add(new Vector3f((float)P(t[4]), (float)P(t[5]), (float)P(t[6]))); else hasColors = false;
                }
                else if (t[0] == "f")
                {
                    int[] f = new int[t.Length - 1];
                    for (int k = 1; k < t.Length; k++)
                    {
                        // Only the position index before the first '/' is kept, and "vt" and "vn"
                        // lines are skipped, so texture coordinates and normals in the file are
                        // dropped; the library's OBJ reader keeps them.
                        int idx = int.Parse(t[k].Split('/')[0], CultureInfo.InvariantCulture);
                        f[k - 1] = idx < 0 ? pos.Count + idx : idx - 1;
                    }
                    faces.Add(f); fgroups.Add(curGroup);
                }
                else if (t[0] == "g" || t[0] == "usemtl")
                {
                    string name = t.Length > 1 ? t[1] : "";
                    if (!groupIds.TryGetValue(name, out curGroup)) { curGroup = groupIds.Count; groupIds[name] = curGroup; }
                }
            }
            hasColors = hasColors && pos.Count > 0;
            bool hasGroups = groupIds.Count > 1;
            DMesh3 m = new DMesh3(false, hasColors, false, hasGroups);
            for (int i = 0; i < pos.Count; i++)
                m.AppendVertex(hasColors ? new NewVertexInfo(pos[i]) { c = col[i], bHaveC = true } : new NewVertexInfo(pos[i]));
            for (int i = 0; i < faces.Count; i++)
            {
                int[] f = faces[i];
                for (int k = 1; k + 1 < f.Length; k++)
                    DMesh3Builder.AppendTriangle(m, f[0], f[k], f[k + 1], Math.Max(0, fgroups[i]), true);
            }
            return m;
        }
        static double P(string s) { return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }
    }

    // PLY, ASCII or binary little-endian: the vertices' x, y, z and the faces (fans of their index lists); other elements and
    // properties are read past.
    public static class PLYReader
    {
        public static DMesh3 Read(byte[] data)
        {
            int pos = 0;
            string format = null;
            var elements = new List<(string name, int count, List<string[]> props)>();
            while (true)
            {
                int end = Array.IndexOf(data, (byte)'\n', pos);
                if (end < 0) throw new FormatException("PLY header has no end_header");
                string[] t = Encoding.ASCII.GetString(data, pos, end - pos).Split(new char[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                pos = end + 1;
                if (t.Length == 0) continue;
                if (t[0] == "end_header") break;
                if (t[0] == "format") format = t[1];
                else if (t[0] == "element") elements.Add((t[1], int.Parse(t[2], CultureInfo.InvariantCulture), new List<string[]>()));
                else if (t[0] == "property" && elements.Count > 0) elements[elements.Count - 1].props.Add(t);
            }
            bool ascii = format == "ascii";
            if (!ascii && format != "binary_little_endian") throw new FormatException("PLY format " + format + " is not supported");
            string[] tok = ascii ? Encoding.ASCII.GetString(data, pos, data.Length - pos).Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries) : null;
            int ti = 0;
            double Next(string type)
            {
                if (ascii) return double.Parse(tok[ti++], NumberStyles.Float, CultureInfo.InvariantCulture);
                int at = pos;
                switch (type)
                {
                    case "char": case "int8": pos += 1; return (sbyte)data[at];
                    case "uchar": case "uint8": pos += 1; return data[at];
                    case "short": case "int16": pos += 2; return BitConverter.ToInt16(data, at);
                    case "ushort": case "uint16": pos += 2; return BitConverter.ToUInt16(data, at);
                    case "int": case "int32": pos += 4; return BitConverter.ToInt32(data, at);
                    case "uint": case "uint32": pos += 4; return BitConverter.ToUInt32(data, at);
                    case "float": case "float32": pos += 4; return BitConverter.ToSingle(data, at);
                    case "double": case "float64": pos += 8; return BitConverter.ToDouble(data, at);
                    default: throw new FormatException("PLY type " + type + " is not supported");
                }
            }
            DMesh3 m = new DMesh3(false, false, false, false);
            foreach (var (name, count, props) in elements)
            {
                double[] vals = new double[props.Count];
                for (int i = 0; i < count; i++)
                {
                    List<int> face = null;
                    for (int k = 0; k < props.Count; k++)
                    {
                        string[] p = props[k];
                        if (p[1] != "list") { vals[k] = Next(p[1]); continue; }
                        int n = (int)Next(p[2]);
                        var list = new List<int>(n);
                        for (int j = 0; j < n; j++) list.Add((int)Next(p[3]));
                        if (p[4] == "vertex_indices" || p[4] == "vertex_index") face = list;
                    }
                    if (name == "vertex")
                        m.AppendVertex(new Vector3d(vals[props.FindIndex(p => p[2] == "x")], vals[props.FindIndex(p => p[2] == "y")], vals[props.FindIndex(p => p[2] == "z")]));
                    else if (name == "face" && face != null)
                        for (int k = 1; k + 1 < face.Count; k++) DMesh3Builder.AppendTriangle(m, face[0], face[k], face[k + 1], -1, true);
                }
            }
            return m;
        }
    }

    public static class StandardMeshWriter
    {
        public static IOWriteResult WriteMesh(string sFilename, DMesh3 mesh, WriteOptions options)
        {
            return WriteFile(sFilename, new List<WriteMesh>() { new WriteMesh(mesh) }, options);
        }
        public static IOWriteResult WriteFile(string sFilename, List<WriteMesh> meshes, WriteOptions options)
        {
            string ext = Path.GetExtension(sFilename ?? "").ToLowerInvariant();
            try
            {
                if (ext == ".stl")
                {
                    using (FileStream fs = new FileStream(sFilename, FileMode.Create, FileAccess.Write))
                    {
                        if (options.bWriteBinary) { using (BinaryWriter w = new BinaryWriter(fs)) return new STLWriter().Write(w, meshes, options); }
                        using (StreamWriter w = new StreamWriter(fs)) return new STLWriter().Write(w, meshes, options);
                    }
                }
                if (ext == ".obj")
                {
                    using (StreamWriter w = new StreamWriter(new FileStream(sFilename, FileMode.Create, FileAccess.Write)))
                        return new OBJWriter().Write(w, meshes, options);
                }
                // This stub writes only STL and OBJ; the library's writer also writes .off and
                // .g3mesh files, which here give FormatNotSupportedError.
                return new IOWriteResult(IOCode.FormatNotSupportedError, "format " + ext + " is not supported");
            }
            catch (Exception e) { return new IOWriteResult(IOCode.FileAccessError, "cannot write file " + sFilename + " : " + e.Message); }
        }
    }

    public class STLWriter
    {
        public IOWriteResult Write(BinaryWriter writer, List<WriteMesh> vMeshes, WriteOptions options)
        {
            byte[] header = new byte[80];
            writer.Write(header);
            int n = 0;
            foreach (WriteMesh wm in vMeshes) n += wm.Mesh.TriangleCount;
            writer.Write(n);
            foreach (WriteMesh wm in vMeshes)
            {
                DMesh3 m = wm.Mesh;
                foreach (int t in m.TriangleIndices())
                {
                    Index3i tv = m.GetTriangle(t);
                    Vector3d nn = m.GetTriNormal(t);
                    writer.Write((float)nn.x); writer.Write((float)nn.y); writer.Write((float)nn.z);
                    for (int k = 0; k < 3; k++)
                    {
                        Vector3d p = m.GetVertex(tv[k]);
                        writer.Write((float)p.x); writer.Write((float)p.y); writer.Write((float)p.z);
                    }
                    writer.Write((ushort)0);
                }
            }
            return IOWriteResult.Ok;
        }
        public IOWriteResult Write(TextWriter writer, List<WriteMesh> vMeshes, WriteOptions options)
        {
            string fmt = "{0:F" + Math.Max(1, options.RealPrecisionDigits) + "}";
            Func<double, string> f = (d) => string.Format(CultureInfo.InvariantCulture, fmt, d);
            string name = vMeshes.Count > 0 && !string.IsNullOrEmpty(vMeshes[0].Name) ? vMeshes[0].Name : "mesh";
            writer.WriteLine("solid " + name);
            foreach (WriteMesh wm in vMeshes)
            {
                DMesh3 m = wm.Mesh;
                foreach (int t in m.TriangleIndices())
                {
                    Index3i tv = m.GetTriangle(t);
                    Vector3d nn = m.GetTriNormal(t);
                    writer.WriteLine("facet normal " + f(nn.x) + " " + f(nn.y) + " " + f(nn.z));
                    writer.WriteLine("outer loop");
                    for (int k = 0; k < 3; k++)
                    {
                        Vector3d p = m.GetVertex(tv[k]);
                        writer.WriteLine("vertex " + f(p.x) + " " + f(p.y) + " " + f(p.z));
                    }
                    writer.WriteLine("endloop");
                    writer.WriteLine("endfacet");
                }
            }
            writer.WriteLine("endsolid " + name);
            return IOWriteResult.Ok;
        }
    }

    public class OBJWriter
    {
        /// <summary>
        /// Of the options, this stub uses only RealPrecisionDigits, bPerVertexColors and
        /// bPerVertexNormals. It ignores bWriteGroups and bPerVertexUVs, so it never writes
        /// per-group "g" lines or "vt" texture coordinates. The library's OBJ writer emits both
        /// when the mesh carries them.
        /// </summary>
        public IOWriteResult Write(TextWriter writer, List<WriteMesh> vMeshes, WriteOptions options)
        {
            string fmt = "{0:F" + Math.Max(1, Math.Min(15, options.RealPrecisionDigits)) + "}";
            Func<double, string> f = (d) => string.Format(CultureInfo.InvariantCulture, fmt, d);
            int offset = 1;
            foreach (WriteMesh wm in vMeshes)
            {
                DMesh3 m = wm.Mesh;
                if (!string.IsNullOrEmpty(wm.Name)) writer.WriteLine("g " + wm.Name);
                bool cols = options.bPerVertexColors && m.HasVertexColors, nrm = options.bPerVertexNormals && m.HasVertexNormals;
                Dictionary<int, int> map = new Dictionary<int, int>();
                foreach (int v in m.VertexIndices())
                {
                    map[v] = offset + map.Count;
                    Vector3d p = m.GetVertex(v);
                    string line = "v " + f(p.x) + " " + f(p.y) + " " + f(p.z);
                    if (cols) { Vector3f c = m.GetVertexColor(v); line += " " + f(c.x) + " " + f(c.y) + " " + f(c.z); }
                    writer.WriteLine(line);
                }
                if (nrm)
                    foreach (int v in m.VertexIndices()) { Vector3f n = m.GetVertexNormal(v); writer.WriteLine("vn " + f(n.x) + " " + f(n.y) + " " + f(n.z)); }
                foreach (int t in m.TriangleIndices())
                {
                    Index3i tv = m.GetTriangle(t);
                    if (nrm) writer.WriteLine(string.Format("f {0}//{0} {1}//{1} {2}//{2}", map[tv.a], map[tv.b], map[tv.c]));
                    else writer.WriteLine(string.Format("f {0} {1} {2}", map[tv.a], map[tv.b], map[tv.c]));
                }
                offset += map.Count;
            }
            return IOWriteResult.Ok;
        }
    }
}
