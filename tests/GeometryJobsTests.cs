/*
 * Round-trips meshes through the vis file format and drives jaw geometry jobs (STL loading with
 * repair, hollow base building, preview rendering) on a host booted fresh for each test. Every
 * test gets its own temporary folder, and that folder is deleted afterwards. The tests wait for
 * asynchronous work by pumping Host.Frame in bounded loops. The two helpers measure polygon area
 * and point-to-segment distance, and they check the base ring's shape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using g3;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

public class GeometryJobsTests : IDisposable
{
    /// <summary>
    /// A new Guid per instance keeps each test's files apart, because xUnit builds a fresh instance
    /// for every test.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "geometry-jobs-" + Guid.NewGuid().ToString("N"));

    public GeometryJobsTests()
    {
        Directory.CreateDirectory(folder);
        // The scene is registered with an empty setup before Host.Boot names it.
        Host.RegisterScene("GeometryJobs", () => { });
        Host.Boot(Path.Combine(folder, "data"), "GeometryJobs");
    }

    /// <summary>
    /// Deletes recursively, so everything the test wrote under the folder goes with it.
    /// </summary>
    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void VisFileWritesAndReadsBackMeshes()
    {
        DMesh3 small = Fixtures.Dome(10, 3, 8), large = Fixtures.Dome(10, 40, 64);
        SMesh history = new SMesh(small);
        string path = Path.Combine(folder, "case.vis");
        // Version 3 is read back and checked through visDataVersion. Both compression flags are
        // on, so live meshes and the history SMesh take the compressed path.
        var writer = new VisFileWriter(path, 3) { compressLiveMeshes = true, compressHistorySMesh = true };
        writer.openFile();
        writer.write(small, "small");
        writer.write(large, "large");
        writer.write(history, "History-0");
        // The structure is written last, after every mesh, and this call also closes the file.
        writer.writeStructureAndClose();

        var reader = new VisFileReader(path);
        reader.openFile();
        DMesh3 smallBack = reader.readDMesh3("small"), largeBack = reader.readDMesh3("large");
        SMesh historyBack = reader.readSMesh("History-0");
        reader.close();

        Assert.Equal(3, reader.visDataVersion);
        foreach (var (a, b) in new[] { (small, smallBack), (large, largeBack) })
        {
            Assert.Equal(a.VertexCount, b.VertexCount);
            // Vertex count and triangle index lists must match exactly. Positions are compared
            // only to within 1e-5.
            Assert.Equal(a.Triangles(), b.Triangles());
            Assert.All(a.VertexIndices(), v => Assert.True(a.GetVertex(v).Distance(b.GetVertex(v)) < 1e-5));
        }
        // The history SMesh must come back with identical positions and triangles.
        Assert.Equal(history.positions, historyBack.positions);
        Assert.Equal(history.tris, historyBack.tris);
    }

    [Fact]
    public void JawScanStlLoadsAsOnePieceWithSmallHolesFilledAndShows()
    {
        // The scan: a dome with one triangle missing (a small hole) and a loose triangle away from it.
        DMesh3 scan = Fixtures.Dome(15, 6, 24);
        // Dropping triangle 60 opens one small hole, while its vertices stay in use by
        // neighbouring triangles.
        var tris = Fixtures.Triangles(scan).Where((t, i) => i != 60).ToList();
        // This triangle sits far from the dome and touches no other triangle.
        tris.Add(new[] { new Vector3d(40, 0, 0), new Vector3d(41, 0, 0), new Vector3d(40, 0, 1) });
        string stl = Path.Combine(folder, "lower.stl");
        Fixtures.WriteBinaryStl(stl, tris);

        ModelHandler mh = Fixtures.NewJaw();
        bool loaded = false;
        mh.onLoadedDone += () => loaded = true;
        mh.path = stl;
        mh.load(ModelHandler.ModelJawType.LOWER);
        // Polls for at most 1000 frames with a 5 ms sleep each; the load finishes when
        // onLoadedDone fires.
        for (int i = 0; i < 1000 && !loaded; i++) { System.Threading.Thread.Sleep(5); Host.Frame(); }

        Assert.False(mh.loadFailed);
        // An equal vertex count means the loose triangle's vertices are gone and the hole was
        // closed without adding vertices.
        Assert.Equal(scan.VertexCount, mh.dMesh.VertexCount);
        // Only the dome's open rim remains as a boundary loop.
        Assert.Single(new MeshBoundaryLoops(mh.dMesh).Loops);
        Mesh shown = mh.GetComponent<MeshFilter>().mesh;
        // The rendered Mesh must carry the same vertices and three indices per triangle.
        Assert.Equal(mh.dMesh.VertexCount, shown.vertexCount);
        Assert.Equal(mh.dMesh.TriangleCount * 3, shown.triangles.Length);
    }

    [Fact]
    public void JawBaseHollowBaseRingIsTheOutlineOffsetInwardAndTriangulated()
    {
        ModelHandler mh = Fixtures.NewJaw();
        mh.jawType = ModelHandler.ModelJawType.LOWER;
        mh.dMesh = Fixtures.Dome(15, 6, 24);
        var composite = mh.GetComponent<JawComposite>();
        foreach (double x in new[] { -8.0, 8.0 })
            composite.teethModels.Add(new ToothModel { centroid = new Vector3d(x, 6, 5), outlinePositions = new List<Vector3d> { new Vector3d(0, -1, 0), new Vector3d(1, -1, 1) } });
        // The height setter's y of -10 becomes the base plane, and one frame runs before
        // rebuildBase.
        mh.jawBase.jawHeightSetterGO.transform.localPosition = new Vector3(0, -10, 0);
        Host.Frame();

        mh.rebuildBase();

        // Each hollow base (the vertical print one, then the plain one) adds its outline (the 23 floor points of the
        // 24-point rim) to Polygon1 and its inner ring, on the base plane y = -10, to Polygon2.
        JawBase jawBase = mh.jawBase;
        Assert.Equal(46, jawBase.Polygon1.Count);
        Assert.Equal(46, jawBase.Polygon2.Count);
        for (int k = 0; k < 2; k++)
        {
            var outline = jawBase.Polygon1.Skip(23 * k).Take(23).ToList();
            foreach (Vector3 p in jawBase.Polygon2.Skip(23 * k).Take(23))
                Assert.InRange(Enumerable.Range(0, 23).Min(i => DistanceToSegment(p, outline[i], outline[(i + 1) % 23])), 1.95f, 2.05f);
        }
        // The plain hollow base holds the ring between them, triangulated on the plane with the inner ring as a hole.
        DMesh3 hollow = jawBase.hollowJawBaseMesh;
        // Only triangles with all three vertices within 1e-3 of y = -10 count as ring triangles.
        double ringArea = hollow.TriangleIndices().Where(t => { var i = hollow.GetTriangle(t); return new[] { i.a, i.b, i.c }.All(v => Math.Abs(hollow.GetVertex(v).y + 10) < 1e-3); })
            .Sum(t => hollow.GetTriArea(t));
        // The ring's area must equal the outline's area minus the inner ring's area, for the
        // second (plain) base, within 0.05.
        Assert.Equal(Area(jawBase.Polygon1.Skip(23)) - Area(jawBase.Polygon2.Skip(23)), ringArea, 0.05);
    }

    /// <summary>
    /// Shoelace area over x and z, i.e. projected onto the horizontal plane. The absolute value
    /// makes winding irrelevant. Example: the square (0,0),(1,0),(1,1),(0,1) gives a sum of 2 and
    /// an area of 1.
    /// </summary>
    static double Area(IEnumerable<Vector3> polygon)
    {
        var p = polygon.ToList();
        // Widening to double before multiplying keeps float rounding out of the sum.
        return Math.Abs(Enumerable.Range(0, p.Count).Sum(i => (double)p[i].x * p[(i + 1) % p.Count].z - (double)p[(i + 1) % p.Count].x * p[i].z)) / 2;
    }

    static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        // The projection parameter is clamped to the segment. The 1e-12 floor avoids dividing by
        // zero when a equals b, in which case t is 0. Example: a = (0,0,0), b = (2,0,0), p =
        // (3,1,0) gives 6/4 = 1.5, clamped to 1, so the distance to b is about 1.414.
        float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-12f));
        return Vector3.Distance(p, a + ab * t);
    }

    [Fact]
    public void CasePreviewIsRenderedFromAJawStl()
    {
        string stl = Path.Combine(folder, "upper.stl");
        Fixtures.WriteBinaryStl(stl, Fixtures.Triangles(Fixtures.Dome(15, 4, 16)));
        // An object carrying FileLoaderDataSource exists before createPreview is called.
        new GameObject("DataSource", typeof(FileLoaderDataSource));

        var task = FileLoaderDataSource.createPreview(stl);
        // Waits for at most 600 frames. Result would block if the task were still running.
        for (int i = 0; i < 600 && !task.IsCompleted; i++) { System.Threading.Thread.Sleep(5); Host.Frame(); }

        Texture2D preview = task.Result;
        Assert.Equal(512, preview.width);
        Assert.Equal(512, preview.height);
    }
}
