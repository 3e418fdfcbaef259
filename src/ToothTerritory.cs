using System.Collections.Generic;
using g3;

/// <summary>
/// One tooth = sphere-union of the user's ball centers. We don't build an
/// explicit union mesh — the progress value for any gum vertex is evaluated
/// on demand. Vertex `i` gets a *progress* score in roughly [0, 1.01]: how
/// far it lies towards another ball, seen from the chosen ball.
///
///   progress in [0, SOFT]    plain gum
///   progress in (SOFT, HARD) ramped penalty
///   progress ≥ HARD          hard, not passable
///   owner-mode foreign       treated as hard
/// </summary>
public sealed class ToothTerritory
{
    public const float HARD_S                   = 0.92f;
    public const float SOFT_S                   = 0.55f;

    /// Upper end of the penalty ramp across the SOFT → HARD band.
    public const float SOFT_PENALTY_PER_END     = 3.0f;

    /// Penalty for a foreign vertex; a hard vertex costs one more.
    public const float OWNER_PENALTY_PER_END    = 8.0f;

    /// Vertices farther than this from the chosen ball get a fixed
    /// progress value instead of a computed one.
    public const float RADIUS_CAP_MM            = 20f;

    private readonly Vector3d[] balls;

    public ToothTerritory(IList<Vector3d> ballCenters)
    {
        // A null list makes zero balls, so isUsable is false and viewFor returns null.
        int n = ballCenters == null ? 0 : ballCenters.Count;
        balls = new Vector3d[n];
        for (int i = 0; i < n; i++) balls[i] = ballCenters[i];
    }

    public bool isUsable { get { return balls != null && balls.Length >= 2; } }
    public int ballCount { get { return balls == null ? 0 : balls.Length; } }

    /// True when `centers` holds the same ball centers as this territory,
    /// each within `eps`.
    public bool matches(IList<Vector3d> centers, double eps = 1e-4)
    {
        if (balls == null || centers == null || centers.Count != balls.Length) return false;
        for (int i = 0; i < balls.Length; i++)
        {
            // Centers are compared by index, so the same balls in a different order do not match.
            if (balls[i].Distance(centers[i]) > eps) return false;
        }
        return true;
    }

    /// <summary>
    /// Progress values of every vertex of `g` for the ball at `slot`.
    ///
    /// For each vertex the offset from the chosen ball is projected onto the
    /// direction of every other ball; the largest normalised projection among
    /// the balls the vertex is closer to becomes its progress. When `owner`
    /// and `ownerProbe` are given, the probe's owner slot marks which
    /// vertices count as foreign.
    /// </summary>
    public ToothTerritory.View viewFor(ModelGraph g, int slot,
                                       Dictionary<int, int> owner = null,
                                       Vrtx ownerProbe = null)
    {
        if (!isUsable || g == null || g.vertices == null || slot < 0 || slot >= balls.Length)
            return null;

        // The array is indexed by vertex id, so it must reach the largest key in g.vertices even
        // if that exceeds the mesh's MaxVertexID.
        int maxId = g.dMesh != null ? g.dMesh.MaxVertexID : 0;
        foreach (int vid in g.vertices.Keys)
            if (vid + 1 > maxId) maxId = vid + 1;
        if (maxId <= 0) return null;

        int nBalls = balls.Length;
        Vector3d center = balls[slot];

        // Direction and inverse length-squared for every OTHER sphere.
        Vector3d[] oDir    = new Vector3d[nBalls];
        double[]   invOLsq = new double[nBalls];
        for (int k = 0; k < nBalls; k++)
        {
            if (k == slot) continue;
            Vector3d dv = balls[k] - center;
            double olsq  = dv.LengthSquared;
            // A second ball within 0.5 mm of this one is skipped; invOLsq stays 0, which marks it
            // as skipped in the vertex loop.
            if (olsq < 0.25) continue;   // < 0.5 mm — treat as union extension
            oDir[k]    = dv;
            invOLsq[k] = 1.0 / olsq;
        }

        double radCapSq = RADIUS_CAP_MM * RADIUS_CAP_MM;
        float[] progress = new float[maxId];

        foreach (KeyValuePair<int, Vrtx> kv in g.vertices)
        {
            int vid = kv.Key;
            if (vid < 0 || vid >= maxId) continue;

            Vector3d vpos = kv.Value.position;
            Vector3d dfr  = vpos - center;
            double lsq    = dfr.LengthSquared;
            // Beyond 20 mm the vertex gets 1.01, above HARD_S, so it is hard and costs 1 +
            // OWNER_PENALTY_PER_END.
            if (lsq > radCapSq) { progress[vid] = 1.01f; continue; }

            double bestScore = 0.0;
            for (int k = 0; k < nBalls; k++)
            {
                if (k == slot || invOLsq[k] == 0.0) continue;
                Vector3d delta = dfr - oDir[k];
                // Only balls the vertex is strictly closer to than to the chosen ball count; if
                // none qualify, progress stays 0.
                if (delta.LengthSquared >= lsq) continue;
                // Normalised projection: 0 at this ball's center, 1 at the other ball's center.
                // Example: other ball 10 mm away and vertex 6 mm along that line gives s = 0.6.
                double s = dfr.Dot(oDir[k]) * invOLsq[k];
                if (s > bestScore) bestScore = s;
            }
            progress[vid] = (float)bestScore;
        }

        int ownerSlot = -1;
        // With no owner entry for the probe, ownerSlot stays -1 and no vertex counts as foreign.
        if (owner != null && ownerProbe != null && owner.TryGetValue(ownerProbe.id, out int os))
            ownerSlot = os;

        return new View(progress, owner, ownerSlot);
    }

    // ------------------------------------------------------ view + clamping

    public sealed class View
    {
        private readonly float[] progress;
        private readonly Dictionary<int, int> owner;
        private readonly int ownerSlot;

        internal View(float[] progress, Dictionary<int, int> owner, int ownerSlot)
        {
            this.progress  = progress;
            this.owner     = owner;
            this.ownerSlot = ownerSlot;
        }

        public bool isUsable  { get { return progress != null; } }
        public bool hasOwner  { get { return owner != null && ownerSlot >= 0; } }

        public float progressAt(int vid)
        {
            // Ids outside the array read as 0, the same as plain gum.
            if (progress == null || vid < 0 || vid >= progress.Length) return 0f;
            return progress[vid];
        }

        public bool isForeignByOwner(int vid)
        {
            if (owner == null || ownerSlot < 0) return false;
            // Vertices missing from the owner map are never foreign.
            return owner.TryGetValue(vid, out int os) && os != ownerSlot;
        }

        public bool isHard(int vid)
        {
            if (isForeignByOwner(vid)) return true;
            return progressAt(vid) >= HARD_S;
        }

        /// Penalty for the Dijkstra weight. 1.0 on plain gum, ramping to
        /// SOFT_PENALTY_PER_END across the SOFT → HARD band, 1 +
        /// OWNER_PENALTY_PER_END for a hard vertex and OWNER_PENALTY_PER_END
        /// for a foreign one.
        public float penalty(int vid)
        {
            // A foreign vertex costs 8, which is less than the 9 of a hard one.
            if (isForeignByOwner(vid)) return OWNER_PENALTY_PER_END;
            float p = progressAt(vid);
            if (p <= SOFT_S) return 1f;
            if (p >= HARD_S) return 1f + OWNER_PENALTY_PER_END;
            // Linear in [SOFT_S, HARD_S] between 1 and SOFT_PENALTY_PER_END.
            float t = (p - SOFT_S) / (HARD_S - SOFT_S);
            return 1f + (SOFT_PENALTY_PER_END - 1f) * t;
        }

        /// Walk outward (BFS through `next`) until the first vertex that is
        /// not isHard. Returns `from` itself when it is not hard, and null
        /// when no non-hard neighbour was reachable within `maxVisited`
        /// visited vertices.
        public Vrtx clampToOwn(Vrtx from, int maxVisited = 600)
        {
            if (from == null) return null;
            if (!isHard(from.id)) return from;

            HashSet<int> seen = new HashSet<int>();
            Queue<Vrtx> q = new Queue<Vrtx>();
            seen.Add(from.id);
            q.Enqueue(from);
            // The limit counts vertices seen, not vertices dequeued, so a vertex with many
            // neighbours uses up the budget quickly.
            while (q.Count > 0 && seen.Count < maxVisited)
            {
                Vrtx v = q.Dequeue();
                foreach (Vrtx neighbor in v.next)
                {
                    if (!seen.Add(neighbor.id)) continue;
                    // A neighbour is tested when first seen, so the result is a nearest non-hard
                    // vertex by hop count; ties follow the HashSet order.
                    if (!isHard(neighbor.id)) return neighbor;
                    q.Enqueue(neighbor);
                }
            }
            return null;
        }
    }
}
