/*
 * Holds factory delegates for the geometric predicates and the triangle pool; the shorter
 * constructors chain to the full one, defaulting to RobustPredicates.Default and a new
 * TrianglePool.
 */
using System;

namespace TriangleNet
{
    public class Configuration
    {
        public Configuration()
            : this(() => RobustPredicates.Default, () => new TrianglePool())
        { }

        public Configuration(Func<IPredicates> predicates)
            : this(predicates, () => new TrianglePool())
        { }

        public Configuration(Func<IPredicates> predicates, Func<TrianglePool> trianglePool)
        {
            this.Predicates = predicates;
            this.TrianglePool = trianglePool;
        }

        public Func<IPredicates> Predicates { get; set; }
        public Func<TrianglePool> TrianglePool { get; set; }
    }
}
