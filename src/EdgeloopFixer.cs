/*
 * Repairs the longest open boundary of a g3 mesh where it folds back on itself, by merging pairs
 * of boundary vertices and then smoothing the loop. fixEdgeLoop scans each loop vertex with
 * getMostReturningVertex, which scores how far the boundary travels before it comes back near its
 * start. A high score hands the index to fixReturningSegment, which walks forward while scores
 * stay high, closes the worst spot with mergeVertexes and returns the index to resume from.
 * mergedIds stores loop indices that were already merged so that no new fix starts from them, and
 * dgd is a vertex graph reused for every Dijkstra scoring pass.
 */
using System.Collections.Generic;
using UnityEngine;
using g3;

public class EdgeloopFixer
{
    private const float LOOKUP_DISTANCE_RELATIVE = 0.1f;
    /// <summary>
    /// A vertex counts as returning only above 3.5; without Dijkstra, a path of 7 units along the
    /// loop that ends 2 units away gives exactly 3.5, which is not enough.
    /// </summary>
    private const float MINIMAL_SCORE = 3.5f;
    private const float MAXIMAL_AIR_DISTANCE = 6.0f;
    private const float MINIMAL_EDGE_DISTANCE = 1.0f;

    /// <summary>
    /// Distance up to which ComputeToMaxDistance expands from the seed vertex in each scoring pass.
    /// </summary>
    private const float DIJKSTRA_COMPUTE_DISTANCE = 10.0f;

    private SortedSet<int> mergedIds = new SortedSet<int>();

    private DijkstraGraphDistance dgd;

    public void fixEdgeLoop(g3.DMesh3 dmesh)
    {
        mergedIds.Clear();
        // Built once per call over all mesh vertices and reset after each scoring pass, so seeds
        // from one pass do not carry into the next.
        this.dgd = DijkstraGraphDistance.MeshVertices(dmesh);
        var loop = new MeshBoundaryLoops(dmesh);

        // Starts with the first loop and keeps the one with the greatest getEdgeLoopLength, so at
        // least one boundary loop must exist.
        var loop2 = loop.Loops[0];
        double dist = 0;
        foreach (var l in loop.Loops)
        {
            var newLength = l.getEdgeLoopLength();
            if (dist < newLength)
            {
                dist = newLength;
                loop2 = l;
            }
        }

        Debug.Log($"Loops found: {loop.Loops.Count} | l:{loop2.VertexCount}");
        for (int i = 0; i < loop2.VertexCount; i++)
        {
            var eval = getMostReturningVertex(i, loop2, dmesh, false);
            if (eval.score > MINIMAL_SCORE && !mergedIds.Contains(i) && !mergedIds.Contains(eval.vrtxId))
            {
                // Jumps past the repaired stretch; the for loop's increment then resumes one index
                // after the returned one.
                i = fixReturningSegment(i, dmesh, loop2);
            }
        }

        // Merging changed the boundary, so loops are recomputed and the longest is chosen again
        // before it is smoothed at full strength for ten rounds.
        loop = new MeshBoundaryLoops(dmesh);
        loop.Compute();
        loop2 = loop.Loops[0];
        dist = 0;
        Debug.Log($"Loops found2: {loop.Loops.Count} | l:{loop2.VertexCount}");
        foreach (var l in loop.Loops)
        {
            var newLength = l.getEdgeLoopLength();
            if (dist < newLength)
            {
                dist = newLength;
                loop2 = l;
            }
        }

        var smoothing = new MeshLoopSmooth(dmesh, loop2);
        smoothing.Alpha = 1.0f;
        smoothing.Rounds = 10;
        smoothing.Smooth();
    }



    /// <summary>
    /// Fixes a returned segment (n times)
    /// </summary>
    int fixReturningSegment(int startingIndex, DMesh3 dmesh, EdgeLoop loop)
    {
        var currStartingIndex = startingIndex;
        // The rescore uses Dijkstra and can fall below the threshold that the cheaper scan passed,
        // in which case nothing is merged.
        var eval = getMostReturningVertex(startingIndex, loop, dmesh, withDijkstra: true);
        if (eval.score < MINIMAL_SCORE)
        {
            return currStartingIndex;
        }

        List<Evaluation> evals = new List<Evaluation>();
        // Collects consecutive start indices whose score stays above the threshold; the first
        // index that fails ends the run.
        while (eval.score > MINIMAL_SCORE)
        {
            evals.Add(eval);
            currStartingIndex++;
            eval = getMostReturningVertex(currStartingIndex % loop.VertexCount, loop, dmesh, withDijkstra: true);
        }

        double maximumScore = evals[0].score;
        int maximumIndex = 0;
        for (int i = 1; i < evals.Count; i++)
        {
            if (evals[i].score > maximumScore)
            {
                maximumScore = evals[i].score;
                maximumIndex = i;
            }
        }

        // Example: with start 40, evaluations for indices 40 to 42 and the best at maximumIndex 1
        // pointing to index 47, index 41 merges with 47 and index 42 with 46, closing the fold
        // from both ends.
        var eval2Start = (startingIndex + maximumIndex) % loop.VertexCount;
        var eval2End = (startingIndex + maximumIndex + 1) % loop.VertexCount;
        var eval1Start = evals[maximumIndex].vrtxId % loop.VertexCount;
        var eval1End = (evals[maximumIndex].vrtxId - 1 + loop.VertexCount) % loop.VertexCount;


        mergeVertexes(dmesh, loop.Vertices[eval2Start], loop.Vertices[eval1Start]);
        mergeVertexes(dmesh, loop.Vertices[eval2End], loop.Vertices[eval1End]);

        mergedIds.Add(eval2Start);
        mergedIds.Add(eval2End);
        mergedIds.Add(eval1Start);
        mergedIds.Add(eval1End);

        Debug.Log($"Evaluated ({evals.Count} - vectors) and fixed vector (i: {startingIndex}{maximumIndex}) VrtxId: {evals[maximumIndex].vrtxId}, Score:{maximumScore}, AirD:{evals[maximumIndex].airDistance}, EdgeD:{evals[maximumIndex].edgeDistance}");

        // In that example this returns max(43, 47) = 47, so scanning continues after the partner
        // vertex.
        return Mathf.Max(currStartingIndex, evals[maximumIndex].vrtxId);

    }

    void drawDebugPoint(Vector3 point, Color color, float duration)
    {
        Debug.DrawLine(point - Vector3.up * LOOKUP_DISTANCE_RELATIVE, point + Vector3.up * LOOKUP_DISTANCE_RELATIVE, color, duration);
        Debug.DrawLine(point - Vector3.forward * LOOKUP_DISTANCE_RELATIVE, point + Vector3.forward * LOOKUP_DISTANCE_RELATIVE, color, duration);
        Debug.DrawLine(point - Vector3.left * LOOKUP_DISTANCE_RELATIVE, point + Vector3.left * LOOKUP_DISTANCE_RELATIVE, color, duration);
    }

    private Evaluation getMostReturningVertex(int inputVrtxId, EdgeLoop loop, DMesh3 dMesh, bool withDijkstra = false)
    {
        // Looks ahead a tenth of the loop: for 200 vertices this gives 20, so indices 1 to 19 past
        // the input are tested, wrapping around the end of the loop.
        var samplesPositive = Mathf.CeilToInt(loop.VertexCount * LOOKUP_DISTANCE_RELATIVE);

        if (!dMesh.IsVertex(loop.Vertices[inputVrtxId]))
        {
            // A loop vertex already removed from the mesh yields a zero score, which is below any
            // threshold.
            return new Evaluation(0, 0, 0, 0);
        }

        var inputVrtx = dMesh.GetVertex(loop.Vertices[inputVrtxId]);
        var currentVrtx = inputVrtx;

        double returnedScore = 0.0;
        int returnedVrtxId = 0;
        double distanceBetween = 0;
        double airDistance = 0.0;

        double totalDistance = 0;
        if (withDijkstra)
        {
            dgd.AddSeed(loop.Vertices[inputVrtxId], 0);
            dgd.ComputeToMaxDistance(DIJKSTRA_COMPUTE_DISTANCE);
        }

        for (int j = 1; j < samplesPositive; j++)
        {
            var evaluationIndex = (j + inputVrtxId) % loop.VertexCount;
            if (!dMesh.IsVertex(loop.Vertices[evaluationIndex]))
            {
                continue;
            }

            var vrtx = dMesh.GetVertex(loop.Vertices[evaluationIndex]);
            // totalDistance accumulates the path along the loop; vertices missing from the mesh
            // are skipped, and the chain continues from the last present one.
            var edge = currentVrtx.Distance(vrtx);
            totalDistance += edge;
            currentVrtx = vrtx;

            var air = inputVrtx.Distance(vrtx);

            // Skips points that coincide with the input, lie more than 6 units away in a straight
            // line, or are reached by less than 1 unit of path.
            if (air == 0 || air > MAXIMAL_AIR_DISTANCE || totalDistance < MINIMAL_EDGE_DISTANCE)
            {
                continue;
            }

            double score = totalDistance / air;

            if (withDijkstra)
            {
                // With Dijkstra, the graph distance across the mesh from the input vertex is
                // divided by both the path length and the straight distance.
                score = dgd.GetDistance(loop.Vertices[evaluationIndex]) / totalDistance / air;
            }

            if (score > returnedScore)
            {
                returnedScore = score;
                returnedVrtxId = evaluationIndex;
                distanceBetween = air;
                // The Evaluation receives the straight distance as airDistance and the path length
                // as edgeDistance.
                airDistance = totalDistance;
            }
        }
        dgd.Reset();
        return new Evaluation(returnedVrtxId, returnedScore, distanceBetween, airDistance);
    }

    public void mergeVertexes(DMesh3 dmesh, int vid1, int vid2)
    {
        List<int> triangles = new List<int>();
        dmesh.GetVtxTriangles(vid2, triangles);
        for (int i = 0; i < triangles.Count; i++)
        {
            var triangle = dmesh.GetTriangle(triangles[i]);
            // Every triangle that uses vid2 is rewritten to use vid1 at the same corner, which
            // keeps its winding order.
            dmesh.SetTriangle(triangles[i], new Index3i(triangle.a == vid2 ? vid1 : triangle.a, triangle.b == vid2 ? vid1 : triangle.b, triangle.c == vid2 ? vid1 : triangle.c));
        }
    }

    private class Evaluation
    {
        public int vrtxId;
        public double score;
        public double airDistance;
        public double edgeDistance;

        public Evaluation(int vrtxId, double score, double airDistance, double edgeDistance)
        {
            this.vrtxId = vrtxId;
            this.score = score;
            this.airDistance = airDistance;
            this.edgeDistance = edgeDistance;
        }
    }
}
