using System.Collections.Generic;
using g3;
using UnityEngine;

/// <summary>
/// Automatically detects individual tooth clusters from a curvature-annotated mesh graph:
///   1. Normal-based segmentation (find high-curvature vertices via height threshold)
///   2. Mesh Connected Components (find vertex clusters)
///   3. Filter by size (remove noise)
///   4. For each cluster: compute centroid, long axis vector, and core size estimate
///   5. Return detected teeth
/// </summary>
public class AutoToothDetector
{
    private const int MIN_CLUSTER_SIZE = 30;
    private const int MAX_CLUSTER_SIZE = 15000;
    private const float HEIGHT_PERCENTILE = 0.55f; // 55th percentile of heights

    public class DetectedTooth
    {
        public Vector3 centerPoint;
        public Vector3 longAxisVector;
        public float estimatedCoreSize;
        public HashSet<Vrtx> clusterVertices;
    }

    public List<DetectedTooth> detectTeeth(ModelGraph mg, ModelHandler mh)
    {
        if (!mg.ready)
        {
            Debug.LogError("AutoToothDetector: ModelGraph is not ready (spreads not computed)");
            return new List<DetectedTooth>();
        }

        // Step 1: Normal-based segmentation (already computed in mg.spreads)
        // Find vertices above height threshold (teeth crowns, not insertion pins)
        double heightThreshold = computeHeightThreshold(mg);
        Debug.Log($"AutoToothDetector: Height threshold = {heightThreshold}");

        // Step 2: Mesh Connected Components
        List<HashSet<Vrtx>> clusters = findClusters(mg, heightThreshold);
        Debug.Log($"AutoToothDetector: Found {clusters.Count} raw clusters");

        // Step 3: Filter by size and build result (done inside filterAndSortClusters)
        List<DetectedTooth> teeth = filterAndSortClusters(clusters, mh);
        Debug.Log($"AutoToothDetector: {teeth.Count} teeth after filtering");

        return teeth;
    }

    /// <summary>
    /// Compute a height threshold: vertices with normalHeight above this are teeth crowns.
    /// Uses a percentile of the positive normalHeight values to filter out insertion pins.
    /// </summary>
    private double computeHeightThreshold(ModelGraph mg)
    {
        List<double> heights = new List<double>();
        foreach (var kvp in mg.vertices)
        {
            if (kvp.Value.normalHeight > 0)
                heights.Add(kvp.Value.normalHeight);
        }
        heights.Sort();
        // With no positive heights the threshold is 0, so every vertex with non-negative height
        // qualifies.
        if (heights.Count == 0)
            return 0;
        // Example: 200 positive heights give index 110, the 55th percentile. Non-positive heights
        // are ignored.
        int idx = Mathf.FloorToInt(heights.Count * HEIGHT_PERCENTILE);
        idx = Mathf.Clamp(idx, 0, heights.Count - 1);
        return heights[idx];
    }

    /// <summary>
    /// Connected component labeling on the vertex graph.
    /// Only includes vertices with normalHeight above threshold.
    /// </summary>
    private List<HashSet<Vrtx>> findClusters(ModelGraph mg, double threshold)
    {
        HashSet<int> visited = new HashSet<int>();
        List<HashSet<Vrtx>> result = new List<HashSet<Vrtx>>();

        foreach (var kvp in mg.vertices)
        {
            Vrtx v = kvp.Value;
            // Seeds require a height at or above the threshold, the same test used for neighbours,
            // so each cluster is a connected region of above-threshold vertices.
            if (visited.Contains(v.id) || v.normalHeight < threshold)
                continue;

            HashSet<Vrtx> cluster = new HashSet<Vrtx>();
            Queue<Vrtx> queue = new Queue<Vrtx>();
            queue.Enqueue(v);
            // Vertices are marked visited when enqueued, not when dequeued, so none is queued
            // twice.
            visited.Add(v.id);

            while (queue.Count > 0)
            {
                Vrtx current = queue.Dequeue();
                cluster.Add(current);

                foreach (Vrtx neighbor in current.next)
                {
                    if (!visited.Contains(neighbor.id) && neighbor.normalHeight >= threshold)
                    {
                        visited.Add(neighbor.id);
                        queue.Enqueue(neighbor);
                    }
                }
            }

            result.Add(cluster);
        }

        return result;
    }

    /// <summary>
    /// Filter clusters by vertex count and sort left-to-right by center X.
    /// </summary>
    private List<DetectedTooth> filterAndSortClusters(List<HashSet<Vrtx>> clusters, ModelHandler mh)
    {
        List<DetectedTooth> teeth = new List<DetectedTooth>();

        foreach (HashSet<Vrtx> cluster in clusters)
        {
            // Skip clusters that are too small or too large
            if (cluster.Count < MIN_CLUSTER_SIZE || cluster.Count > MAX_CLUSTER_SIZE)
                continue;

            // Compute centroid
            Vector3d centroid = Vector3d.Zero;
            foreach (Vrtx v in cluster)
            {
                centroid += v.position;
            }
            centroid /= cluster.Count;
            Vector3 center = (Vector3)centroid;

            // Find the largest distance from the centroid
            double maxDist = 0;
            foreach (Vrtx v in cluster)
            {
                // Squared distances are compared and the root is taken once afterwards.
                double dist = v.position.DistanceSquared(centroid);
                if (dist > maxDist)
                    maxDist = dist;
            }
            // Estimate core size as the largest vertex distance from the centroid
            float estimatedCoreSize = Mathf.Sqrt((float)maxDist);

            // Default long axis: opposite of the camera forward direction
            Vector3 defaultLongAxis = Camera.main != null ? Camera.main.transform.forward * -1 : Vector3.up;

            DetectedTooth tooth = new DetectedTooth
            {
                centerPoint = center,
                longAxisVector = defaultLongAxis,
                estimatedCoreSize = Mathf.Clamp(estimatedCoreSize, 5f, 20f),
                clusterVertices = cluster
            };

            teeth.Add(tooth);
        }

        // Sort left-to-right by center X (tooth number direction)
        teeth.Sort((a, b) => a.centerPoint.x.CompareTo(b.centerPoint.x));

        return teeth;
    }
}
