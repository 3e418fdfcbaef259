using UnityEngine;
using g3;

/// <summary>
/// Automatic detection of upper vs lower jaw from STL geometry
/// Analyzes mesh normals and vertex distribution to classify jaw type
/// </summary>
public static class JawTypeDetector
{
    // Threshold for dominant direction classification
    private const float CONFIDENCE_THRESHOLD = 0.02f;

    /// <summary>
    /// Detect jaw type from STL mesh using the vertex centroid and the area-weighted dominant normal direction.
    /// A centroid clearly above zero means upper jaw, clearly below zero lower jaw.
    /// Near zero the normals decide: dominant direction DOWN (-Y) means upper jaw, UP (+Y) lower jaw.
    /// Must be called BEFORE coordinate flip to get accurate geometric analysis
    /// </summary>
    public static ModelHandler.ModelJawType detectJawType(DMesh3 dMesh)
    {
        // An empty mesh returns UNDEFINED here, which also keeps the centroid division below from
        // dividing by a zero vertex count.
        if (dMesh == null || dMesh.VertexCount == 0)
            return ModelHandler.ModelJawType.UNDEFINED;

        // sumNormalsY feeds only the logged unweighted average; the decision uses the weighted sum
        // alone.
        double sumNormalsY = 0;
        double sumWeightedNormalY = 0;
        double totalWeight = 0;

        // Calculate mesh centroid Y for area weighting
        double sumY = 0;
        int vertCount = 0;
        foreach (int vi in dMesh.VertexIndices())
        {
            sumY += dMesh.GetVertex(vi).y;
            vertCount++;
        }
        // Averaged over vertices, not area, so densely sampled regions pull the centroid toward
        // them.
        double meshCentroidY = sumY / vertCount;

        // Calculate weighted normal vector (area-weighted dominant direction)
        foreach (int i in dMesh.TriangleIndices())
        {
            Index3i tri = dMesh.GetTriangle(i);
            Vector3d v0 = dMesh.GetVertex(tri.a);
            Vector3d v1 = dMesh.GetVertex(tri.b);
            Vector3d v2 = dMesh.GetVertex(tri.c);

            Vector3d edge1 = v1 - v0;
            Vector3d edge2 = v2 - v0;
            Vector3d normal = edge1.Cross(edge2);

            // Half the cross-product length is the triangle area, e.g. edges (2,0,0) and (0,3,0)
            // give cross length 6 and area 3.
            double areaWeight = normal.Length * 0.5;

            // Degenerate slivers are skipped before Normalize so a near-zero vector is never
            // normalized.
            if (areaWeight < 1e-10) continue;

            normal.Normalize();

            // Boost weight for triangles further from mesh centroid
            double avgTriangleY = (v0.y + v1.y + v2.y) / 3.0;
            double distanceFromCentroid = System.Math.Abs(avgTriangleY - meshCentroidY);
            // A triangle 4 units from the centroid gets weight 1 + 4*0.5 = 3 times its area, so
            // far surfaces dominate.
            double weightBoost = 1.0 + (distanceFromCentroid * 0.5);
            double boostedWeight = areaWeight * weightBoost;

            sumWeightedNormalY += normal.y * boostedWeight;
            sumNormalsY += normal.y;
            totalWeight += boostedWeight;
        }

        // True when every triangle was skipped as degenerate or the mesh has no triangles.
        if (totalWeight < 1e-10)
            return ModelHandler.ModelJawType.UNDEFINED;

        double avgWeightedNormalY = sumWeightedNormalY / totalWeight;
        // Divides by all triangles, including skipped degenerate ones, so this logged value can
        // read lower than the true average.
        double avgNormalY = sumNormalsY / dMesh.TriangleCount;

        Debug.Log($"JawTypeDetector: avgWeightedNormalY={avgWeightedNormalY:F4}, avgNormalY={avgNormalY:F4}, centroidY={meshCentroidY:F2}");

        // Centroid near zero is ambiguous: fall back to the dominant normal direction
        bool dominantDown = avgWeightedNormalY < 0;

        // Only a centroid within 1 unit of zero counts as ambiguous; beyond that the centroid sign
        // decides alone and the normals are ignored.
        if (System.Math.Abs(meshCentroidY) < 1.0)
        {
             // Dominant direction too weak to decide
             if (System.Math.Abs(avgWeightedNormalY) < CONFIDENCE_THRESHOLD)
             {
                 Debug.LogWarning("JawTypeDetector: Cannot determine jaw type with confidence");
                 return ModelHandler.ModelJawType.UNDEFINED;
             }
             else return (dominantDown) ? ModelHandler.ModelJawType.UPPER : ModelHandler.ModelJawType.LOWER;
        }

        // Reached only when |centroidY| is at least 1, so the sign is never zero here.
        ModelHandler.ModelJawType detectedType = (meshCentroidY > 0) ? ModelHandler.ModelJawType.UPPER : ModelHandler.ModelJawType.LOWER;
        Debug.Log($"JawTypeDetector: Detected {detectedType} (centroidY={meshCentroidY:F2})");
        return detectedType;
    }

    /// <summary>
    /// Check if STL appears inverted (flipped scan)
    /// Compares detected type with actual geometry distribution
    /// </summary>
    public static bool isFlippedScan(DMesh3 dMesh, ModelHandler.ModelJawType detectedType)
    {
        // UNDEFINED is never reported as flipped, so callers can pass the detector result straight
        // through.
        if (detectedType == ModelHandler.ModelJawType.UNDEFINED)
            return false;

        double minY = double.MaxValue;
        double maxY = double.MinValue;
        double sumY = 0;
        int vertCount = 0;

        foreach (int vi in dMesh.VertexIndices())
        {
            double vy = dMesh.GetVertex(vi).y;
            if (vy < minY) minY = vy;
            if (vy > maxY) maxY = vy;
            sumY += vy;
            vertCount++;
        }

        // Assumes the mesh has vertices; an empty mesh yields NaN, and every comparison against
        // NaN is false.
        double avgY = sumY / vertCount;
        double midY = (minY + maxY) / 2.0;

        // STL is flipped if:
        // - Detected as UPPER but average Y is not above midpoint (should be higher)
        // - Detected as LOWER but average Y is above midpoint (should be lower)
        bool isFlipped = false;

        if (detectedType == ModelHandler.ModelJawType.UPPER)
        {
            // Written as a negated comparison so avgY equal to midY counts as flipped for UPPER
            // but not for LOWER.
            isFlipped = !(avgY > midY);
            if (isFlipped)
                Debug.Log("JawTypeDetector: Flipped upper jaw scan detected");
        }
        else if (detectedType == ModelHandler.ModelJawType.LOWER)
        {
            isFlipped = (avgY > midY);
            if (isFlipped)
                Debug.Log("JawTypeDetector: Flipped lower jaw scan detected");
        }

        return isFlipped;
    }

    /// <summary>
    /// Flip mesh vertically and reverse triangle orientation to maintain anatomical correctness
    /// </summary>
    public static void flipMeshVertically(DMesh3 dMesh)
    {
        // Flip all vertices vertically
        foreach (int vi in dMesh.VertexIndices())
        {
            // Negating Y mirrors the mesh about the y = 0 plane, not about its own midpoint.
            Vector3d vertex = dMesh.GetVertex(vi);
            dMesh.SetVertex(vi, new Vector3d(vertex.x, -vertex.y, vertex.z));
        }

        // Reverse triangle orientation to preserve anatomical correctness
        // Since we flipped the mesh, we need to flip the triangles to maintain proper lighting and rendering
        dMesh.ReverseOrientation(true);

        Debug.Log("JawTypeDetector: Mesh flipped vertically and orientation reversed");
    }
}
