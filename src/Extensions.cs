/*
 * Serializes vectors, quaternions and two mesh types to and from BinaryWriter and BinaryReader
 * streams. Each Write overload is paired with a Read method that must consume the same fields in
 * the same order. Vector and quaternion records are raw components: floats for the f-suffixed and
 * Unity types, doubles for the d-suffixed types. A DMesh3 record starts with a marker byte (1 for
 * null, 0 for the legacy layout, 2 for the slim layout chosen by a feature flag), and the reader
 * dispatches on that byte. Reading validates every count with ReadCount, bulk-reads arrays through
 * Buffer.BlockCopy and range-checks triangle indices before building a mesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using g3;
using UnityEngine;
using UnityEngine.Rendering;

public static class Extensions
{
    // Marker pro Slim formát — zvolen jako ID zprávy, aby nemohl kolidovat
    // s bool false/true markerem legacy formátu.
    private const byte DMESH_MARKER_SLIM = 2;

    // NETWORK EXTENSIONS
    public static void Write(this BinaryWriter bw, Vector4d v4d)
    {
        // Four 8-byte doubles make a 32-byte record, which ReadVector4d reads back in the same x,
        // y, z, w order.
        bw.Write(v4d.x);
        bw.Write(v4d.y);
        bw.Write(v4d.z);
        bw.Write(v4d.w);
    }
    public static void Write(this BinaryWriter bw, Vector4f v4d)
    {
        // Vector4f and Vector4 both write four 4-byte floats, so their 16-byte records have the
        // same layout and either reader can consume them.
        bw.Write(v4d.x);
        bw.Write(v4d.y);
        bw.Write(v4d.z);
        bw.Write(v4d.w);
    }
    public static void Write(this BinaryWriter bw, Vector4 v4d)
    {
        bw.Write(v4d.x);
        bw.Write(v4d.y);
        bw.Write(v4d.z);
        bw.Write(v4d.w);
    }
    public static void Write(this BinaryWriter bw, Vector3d v3d)
    {
        // Three doubles, 24 bytes; the Vector3f and Vector3 overloads below write three floats, 12
        // bytes.
        bw.Write(v3d.x);
        bw.Write(v3d.y);
        bw.Write(v3d.z);
    }

    public static void Write(this BinaryWriter bw, Vector3f v3d)
    {
        bw.Write(v3d.x);
        bw.Write(v3d.y);
        bw.Write(v3d.z);
    }
    public static void Write(this BinaryWriter bw, Vector3 v3d)
    {
        bw.Write(v3d.x);
        bw.Write(v3d.y);
        bw.Write(v3d.z);
    }

    public static void Write(this BinaryWriter bw, Vector2d v2d)
    {
        bw.Write(v2d.x);
        bw.Write(v2d.y);
    }

    public static void Write(this BinaryWriter bw, Vector2f v2d)
    {
        bw.Write(v2d.x);
        bw.Write(v2d.y);
    }

    public static void Write(this BinaryWriter bw, Vector2 v2d)
    {
        bw.Write(v2d.x);
        bw.Write(v2d.y);
    }
    public static void Write(this BinaryWriter bw, Quaternion quaternion)
    {
        // Written in x, y, z, w order, which ReadQuaternion passes straight back to the (x, y, z,
        // w) constructor.
        bw.Write(quaternion.x);
        bw.Write(quaternion.y);
        bw.Write(quaternion.z);
        bw.Write(quaternion.w);
    }

    public static void Write(this BinaryWriter bw, Quaternionf quaternion)
    {
        bw.Write(quaternion.x);
        bw.Write(quaternion.y);
        bw.Write(quaternion.z);
        bw.Write(quaternion.w);
    }

    public static void Write(this BinaryWriter bw, Quaterniond quaternion)
    {
        // Doubles here, so a Quaterniond record is 32 bytes and must be read with ReadQuaternionD,
        // not ReadQuaternionF.
        bw.Write(quaternion.x);
        bw.Write(quaternion.y);
        bw.Write(quaternion.z);
        bw.Write(quaternion.w);
    }





    public static Vector4d ReadVector4d(this BinaryReader br)
    {
        // C# evaluates arguments left to right, so the four reads land in x, y, z, w in stream
        // order.
        return new Vector4d(br.ReadDouble(),
                br.ReadDouble(),
                br.ReadDouble(),
                br.ReadDouble());
    }
    public static Vector4f ReadVector4f(this BinaryReader br)
    {
        return new Vector4f(br.ReadSingle(),
                br.ReadSingle(),
                br.ReadSingle(),
                br.ReadSingle());
    }
    public static Vector4 ReadVector4(this BinaryReader br)
    {
        return new Vector4(br.ReadSingle(),
                br.ReadSingle(),
                br.ReadSingle(),
                br.ReadSingle());
    }
    public static Vector3d ReadVector3d(this BinaryReader br)
    {
        return new Vector3d(br.ReadDouble(),
                br.ReadDouble(),
                br.ReadDouble());
    }
    public static Vector3f ReadVector3f(this BinaryReader br)
    {
        return new Vector3f(br.ReadSingle(),
                br.ReadSingle(),
                br.ReadSingle());
    }
    public static Vector3 ReadVector3(this BinaryReader br)
    {
        return new Vector3(br.ReadSingle(),
                br.ReadSingle(),
                br.ReadSingle());
    }
    public static Vector2d ReadVector2d(this BinaryReader br)
    {
        return new Vector2d(br.ReadDouble(),
                br.ReadDouble());
    }

    public static Vector2f ReadVector2f(this BinaryReader br)
    {
        return new Vector2f(br.ReadSingle(),
                br.ReadSingle());
    }

    public static Vector2 ReadVector2(this BinaryReader br)
    {
        return new Vector2(br.ReadSingle(),
                br.ReadSingle());
    }
    public static Quaternion ReadQuaternion(this BinaryReader br)
    {
        return new Quaternion(br.ReadSingle(),
                br.ReadSingle(),
                br.ReadSingle(),
                br.ReadSingle());
    }

    public static Quaternionf ReadQuaternionF(this BinaryReader br)
    {
        return new Quaternionf(br.ReadSingle(),
                br.ReadSingle(),
                br.ReadSingle(),
                br.ReadSingle());
    }

    public static Quaterniond ReadQuaternionD(this BinaryReader br)
    {
        return new Quaterniond(br.ReadDouble(),
                br.ReadDouble(),
                br.ReadDouble(),
                br.ReadDouble());
    }

    public static void Write(this BinaryWriter bw, DMesh3 dMesh)
    {
        // A null mesh is written as bool true, the single byte 1, which ReadDMesh3 treats as
        // marker 1 and returns null.
        if (dMesh == null)
        {
            bw.Write(true);
            return;
        }

        // Slim formát — preferovaný zápis.
        if (TeldezoFeatureFlags.VisSlimFormat)
        {
            // The marker is a byte const, so this Write call emits exactly one byte, value 2, in
            // the slot where the legacy layout writes a bool.
            bw.Write(DMESH_MARKER_SLIM);
            WriteDMesh3Slim(bw, dMesh);
            return;
        }

        // Legacy formát (per-vertex writes, bool místo marker byte).
        bw.Write(false);
        // Legacy layout: the preceding bool false is the byte 0 marker, then the vertex count,
        // then three doubles per vertex.
        bw.Write(dMesh.VertexCount);
        // Vertex IDs from VertexIndices need not be contiguous, so each one is mapped to its
        // position in the written sequence; for example, IDs 0, 2 and 5 become 0, 1 and 2, and a
        // triangle (2, 5, 0) is written as (1, 2, 0).
        Dictionary<int, int> vertexIndexMap = new Dictionary<int, int>();

        int iDic = 0;
        foreach (int i in dMesh.VertexIndices())
        {
            Vector3d vertex = dMesh.GetVertex(i);
            bw.Write(vertex.x);
            bw.Write(vertex.y);
            bw.Write(vertex.z);
            vertexIndexMap[i] = iDic++;
        }
        // Triangles must be written after the vertex loop because their indices are looked up in
        // the map that loop fills.
        bw.Write(dMesh.TriangleCount);
        foreach (Index3i index in dMesh.Triangles())
        {
            bw.Write(vertexIndexMap[index.a]);
            bw.Write(vertexIndexMap[index.b]);
            bw.Write(vertexIndexMap[index.c]);
        }
        // Colors carry a presence flag so the reader knows whether a count and color block follow.
        bw.Write(dMesh.ColorsBuffer != null);
        if (dMesh.ColorsBuffer != null)
        {
            // The count is the number of floats, not vertices (10 vertices give 30), and the
            // reader reads exactly that many floats.
            bw.Write(dMesh.VertexCount * 3);
            foreach (int i in dMesh.VertexIndices())
            {
                Vector3f vertexColor = dMesh.GetVertexColor(i);
                bw.Write(vertexColor.x);
                bw.Write(vertexColor.y);
                bw.Write(vertexColor.z);
            }
        }
    }

    /// <summary>
    /// Slim serializace DMesh3 — bulk Buffer.BlockCopy místo per-vertex writů.
    /// Ignoruje: Tangents, UVs, Normals, vertex flags.
    /// Barvy ponechány (per-vertex float3) pro kompatibilitu se stávajícím materiálem.
    /// </summary>
    private static void WriteDMesh3Slim(BinaryWriter bw, DMesh3 dMesh)
    {
        int vertexCount = dMesh.VertexCount;
        bw.Write(vertexCount);

        // V1 zůstává float — dvojité precision není pro rendering/STL pipeline potřeba
        // a half velikost zprávy je celkově rozhodující.
        float[] vFloat = new float[vertexCount * 3];
        // Same ID-to-dense-index mapping as the legacy path, so triangle indices point into the
        // packed float array.
        Dictionary<int, int> vertexIndexMap = new Dictionary<int, int>();
        int w = 0;
        foreach (int vid in dMesh.VertexIndices())
        {
            Vector3d v = dMesh.GetVertex(vid);
            // Each vertex occupies three consecutive slots; the third written vertex (w = 2) fills
            // indices 6, 7 and 8.
            int off = w * 3;
            vFloat[off + 0] = (float)v.x;
            vFloat[off + 1] = (float)v.y;
            vFloat[off + 2] = (float)v.z;
            vertexIndexMap[vid] = w++;
        }
        // BlockCopy copies raw memory, 4 bytes per float, and Write(byte[]) adds no length prefix,
        // so the reader sizes this block from vertexCount alone.
        byte[] vBytes = new byte[vFloat.Length * 4];
        Buffer.BlockCopy(vFloat, 0, vBytes, 0, vBytes.Length);
        bw.Write(vBytes);

        bw.Write(dMesh.TriangleCount);
        // The slim layout stores the triangle count and then one flat block of 3 × count ints, 12
        // bytes per triangle.
        int[] triFlat = new int[dMesh.TriangleCount * 3];
        int t = 0;
        foreach (var tri in dMesh.Triangles())
        {
            triFlat[t++] = vertexIndexMap[tri.a];
            triFlat[t++] = vertexIndexMap[tri.b];
            triFlat[t++] = vertexIndexMap[tri.c];
        }
        byte[] triBytes = new byte[triFlat.Length * 4];
        Buffer.BlockCopy(triFlat, 0, triBytes, 0, triBytes.Length);
        bw.Write(triBytes);

        // The color section mirrors the legacy one (bool flag, float count, floats) but is written
        // as one byte block.
        bw.Write(dMesh.ColorsBuffer != null);
        if (dMesh.ColorsBuffer != null)
        {
            bw.Write(vertexCount * 3);
            float[] c = new float[vertexCount * 3];
            int ci = 0;
            foreach (int vid in dMesh.VertexIndices())
            {
                Vector3f vc = dMesh.GetVertexColor(vid);
                c[ci++] = vc.x; c[ci++] = vc.y; c[ci++] = vc.z;
            }
            byte[] cBytes = new byte[c.Length * 4];
            Buffer.BlockCopy(c, 0, cBytes, 0, cBytes.Length);
            bw.Write(cBytes);
        }
    }

    // Přečte počet prvků a ověří, že je nezáporný a že se daná data vejdou do zbytku streamu.
    private static int ReadCount(BinaryReader br, int elementSize)
    {
        // The element-count guard keeps count × elementSize within int; for example, with 24-byte
        // vertices the largest accepted count is 89478485.
        int count = br.ReadInt32();
        if (count < 0 || count > int.MaxValue / elementSize)
            throw new InvalidDataException($"Neplatný počet prvků: {count}");
        Stream s = br.BaseStream;
        // The remaining-bytes check runs only on seekable streams; on other streams a short read
        // is caught later by the Read*Block helpers.
        if (s.CanSeek && (long)count * elementSize > s.Length - s.Position)
            throw new EndOfStreamException();
        return count;
    }

    private static void CheckTriangleIndices(int[] tris, int vertexCount)
    {
        for (int i = 0; i < tris.Length; i++)
        {
            // The uint cast folds the negative test into the upper-bound test: -1 becomes
            // 4294967295 and fails, as does any index equal to or above vertexCount.
            if ((uint)tris[i] >= (uint)vertexCount)
                throw new InvalidDataException($"Index vrcholu mimo rozsah: {tris[i]}");
        }
    }

    // Pomocné bulk čtení — nahrazují N per-element ReadX() volání.
    private static double[] ReadDoubleBlock(BinaryReader br, int count)
    {
        // ReadBytes returns fewer bytes at end of stream instead of throwing, so the length check
        // turns a truncated block into EndOfStreamException.
        byte[] bytes = br.ReadBytes(count * 8);
        if (bytes.Length < count * 8) throw new EndOfStreamException();
        double[] result = new double[count];
        Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
        return result;
    }
    private static float[] ReadSingleBlock(BinaryReader br, int count)
    {
        byte[] bytes = br.ReadBytes(count * 4);
        if (bytes.Length < count * 4) throw new EndOfStreamException();
        float[] result = new float[count];
        Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
        return result;
    }
    private static int[] ReadIntBlock(BinaryReader br, int count)
    {
        byte[] bytes = br.ReadBytes(count * 4);
        if (bytes.Length < count * 4) throw new EndOfStreamException();
        int[] result = new int[count];
        Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
        return result;
    }

    public static DMesh3 ReadDMesh3(this BinaryReader br)
    {
        // The marker is read as a raw byte so the legacy bool values 0 and 1 and the slim value 2
        // can be told apart in one read.
        byte marker = br.ReadByte();
        // Legacy formát používal `br.ReadBoolean()` které přečte celý byte (1 = null, 0 = data).
        // Slim používá MARKER_SLIM = 2, takže disambiguation je jednoduchá.
        if (marker == 1) // legacy isNull = true
        {
            return null;
        }

        if (marker == 2) // Slim
        {
            return ReadDMesh3Slim(br);
        }

        if (marker != 0)
        {
            throw new InvalidDataException($"Neznámý marker formátu DMesh3: {marker}");
        }

        // Legacy formát
        int vertexCount = ReadCount(br, 3 * 8);
        // ReadCount was given 24 bytes per vertex, so vertexCount × 3 doubles × 8 bytes cannot
        // overflow int; 10 vertices mean 30 doubles and 240 bytes.
        double[] vCoords = ReadDoubleBlock(br, vertexCount * 3);
        Vector3d[] vertices = new Vector3d[vertexCount];
        for (int i = 0; i < vertexCount; i++)
        {
            vertices[i] = new Vector3d(vCoords[i * 3], vCoords[i * 3 + 1], vCoords[i * 3 + 2]);
        }

        int triangleCount = ReadCount(br, 3 * 4);
        int[] triCoords = ReadIntBlock(br, triangleCount * 3);
        // Indices are checked before the builder sees them, so an out-of-range index fails with
        // InvalidDataException rather than inside mesh construction.
        CheckTriangleIndices(triCoords, vertexCount);
        var dMesh = DMesh3Builder.Build<Vector3d, int, int>(vertices, triCoords);

        // The flag byte comes straight after the triangle block, matching the order in which Write
        // emits it.
        bool hasColors = br.ReadBoolean();
        if (hasColors)
        {
            int colorCount = ReadCount(br, 4);
            float[] cBuf = ReadSingleBlock(br, colorCount);
            // The colors become the mesh's color buffer as read; their count is not compared with
            // the vertex count.
            dMesh.ColorsBuffer = new DVector<float>(cBuf);
        }
        return dMesh;
    }

    private static DMesh3 ReadDMesh3Slim(BinaryReader br)
    {
        // Slim vertices are 12 bytes (three floats), so this count guard uses 3 × 4, not the
        // legacy 3 × 8.
        int vertexCount = ReadCount(br, 3 * 4);
        // Floats are widened to double for the mesh; any precision lost when the writer narrowed
        // them stays lost.
        float[] vCoords = ReadSingleBlock(br, vertexCount * 3);
        Vector3d[] vertices = new Vector3d[vertexCount];
        for (int i = 0; i < vertexCount; i++)
            vertices[i] = new Vector3d(vCoords[i * 3], vCoords[i * 3 + 1], vCoords[i * 3 + 2]);

        int triangleCount = ReadCount(br, 3 * 4);
        int[] triFlat = ReadIntBlock(br, triangleCount * 3);
        CheckTriangleIndices(triFlat, vertexCount);
        var dMesh = DMesh3Builder.Build<Vector3d, int, int>(vertices, triFlat);

        bool hasColors = br.ReadBoolean();
        if (hasColors)
        {
            int cCount = ReadCount(br, 4);
            float[] cBuf = ReadSingleBlock(br, cCount);
            dMesh.ColorsBuffer = new DVector<float>(cBuf);
        }
        return dMesh;
    }

    public static void Write(this BinaryWriter bw, SMesh sMesh)
    {
        // SMesh uses only a bool null flag (byte 1 for null, 0 for data) and has no slim marker,
        // so ReadSMesh reads a boolean first.
        if (sMesh == null)
        {
            bw.Write(true);
            return;
        }
        bw.Write(false); // isNull == false

        // Zapisujeme pole verticies
        bw.Write(sMesh.positions.Length);
        // The length written is the flat float-array length, not a vertex count, and the reader
        // uses it directly as the float count.
        for (int i = 0; i < sMesh.positions.Length; i++)
        {
            bw.Write(sMesh.positions[i]); // metoda pro psaní floatů
        }

        // Zapisujeme pole triangles
        bw.Write(sMesh.tris.Length);
        // Triangle indices are written as raw ints and are not range-checked when read back.
        for (int i = 0; i < sMesh.tris.Length; i++)
        {
            bw.Write(sMesh.tris[i]); // metoda pro psaní intů
        }

        // Zapisujeme pole colors
        bw.Write(sMesh.colors != null);
        if (sMesh.colors != null)
        {
            // Colors are length-prefixed like the other arrays and follow their presence flag.
            bw.Write(sMesh.colors.Length);
            for (int i = 0; i < sMesh.colors.Length; i++)
            {
                bw.Write(sMesh.colors[i]);
            }
        }
    }

    public static SMesh ReadSMesh(this BinaryReader br)
    {
        // The read order (null flag, positions, tris, color flag, colors) must stay in step with
        // the SMesh Write above.
        bool isNull = br.ReadBoolean();
        if (isNull)
        {
            return null;
        }

        // Přečítáme pole vertices
        int positionsLength = ReadCount(br, 4);
        float[] vertices = ReadSingleBlock(br, positionsLength);

        // Přečítáme pole triangles
        int trisLength = ReadCount(br, 4);
        int[] triangles = ReadIntBlock(br, trisLength);

        // When this flag is false, colors stay null and the SMesh is built without them.
        bool containPointCaches = br.ReadBoolean();
        float[] colors = null;
        if (containPointCaches)
        {
            int colorsLength = ReadCount(br, 4);
            colors = ReadSingleBlock(br, colorsLength);
        }

        return new SMesh(vertices, triangles, colors);
    }

}
