/*
 * Flattens a DMesh3 into plain position, color and triangle arrays, and rebuilds a DMesh3 from
 * such arrays.
 */
using g3;

public class SMesh
{//serializable mesh. g3 mesh not detected by signalR model import
    public float[] positions;
    public float[] colors;
    public int[] tris;
    public SMesh(DMesh3 dMesh)
    {
        // Compacting makes vertex ids run 0..n-1 in iteration order, so triangle indices match the
        // positions array; only the local copy is compacted.
        if (!dMesh.IsCompact)
            dMesh = new DMesh3(dMesh, true, true, true, true); //change only when sent.
        positions = new float[dMesh.VertexCount* 3];
        colors = new float[dMesh.VertexCount* 3];
        tris = new int[dMesh.TriangleCount * 3];
        var i = 0;
        foreach (var v in dMesh.Vertices())
        {
            positions[i++] = (float)v.x;
            positions[i++] = (float)v.y;
            positions[i++] = (float)v.z;
        }
        i = 0;
        foreach (var v in dMesh.Triangles())
        {
            tris[i++] = (int)v.a;
            tris[i++] = (int)v.b;
            tris[i++] = (int)v.c;
        }
        // Replaces the array allocated above; colors are null when the mesh has no color buffer.
        colors = dMesh.ColorsBuffer?.ToArray();
    }

    public SMesh(float[] positions, int[] tris, float[] colors)
    {
        this.positions = positions;
        this.tris = tris;
        this.colors = colors;
    }

    public long getMemoryUsage()
    {//approx 20% bigger
        // Four bytes per position float, doubled, plus one per triangle index and 4: 300 floats
        // and 600 indices give 2400 + 604 = 3004.
        return (positions.Length * 4) * 2 +
         tris.Length + 4;
    }
    public DMesh3 toDMesh3()
    {//short=>int and double. 20 % bigger
        var mesh = DMesh3Builder.Build<float,int,float>(this.positions, this.tris);
        if (colors is not null)
        {
            mesh.ColorsBuffer?.Clear();
            mesh.ColorsBuffer = new DVector<float>(colors);
        }
        return mesh;
    }
}
