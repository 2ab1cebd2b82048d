// Plain stand-in for Unity's engine physics queries and step (Physics, RaycastHit, Collision,
// ContactPoint, QueryTriggerInteraction), written from the plug-in's callers. Everything sits on
// layer 0; shapes are the colliders' own, solved in world space.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        internal Collider hitCollider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => hitCollider;
    }

    public struct ContactPoint
    {
        internal ContactPoint(Vector3 point, Vector3 normal)
        {
            this.point = point;
            this.normal = normal;
        }

        public Vector3 point { get; }
        // Points out of the other collider, towards the body that touched it.
        public Vector3 normal { get; }
    }

    // What a rigidbody's behaviours are told about one collider it touched in a physics step.
    public class Collision
    {
        private readonly ContactPoint[] points;

        internal Collision(Collider other, ContactPoint[] points)
        {
            collider = other;
            this.points = points;
        }

        public Collider collider { get; }
        public int contactCount => points.Length;

        public ContactPoint GetContact(int index)
        {
            return points[index];
        }
    }

    public static class Physics
    {
        internal static readonly Vector3 Gravity = new Vector3(0f, -9.81f, 0f);
        // Gap under which two shapes count as touching.
        internal const float Skin = 0.001f;
        private const float Touch = 1e-5f;
        private static readonly List<RaycastHit> found = new List<RaycastHit>();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // As in Unity, a ray does not see the colliders it starts inside.
            Sweep(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false);
            hitInfo = found.Count > 0 ? found[0] : default;
            return found.Count > 0;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Sweep(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true);
            return CopyHits(results);
        }

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction,
            RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Sweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true);
            return CopyHits(results);
        }

        // As in Unity, the single cast does not report colliders the capsule starts in.
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction,
            float maxDistance = float.PositiveInfinity, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Sweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false);
            return found.Count > 0;
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Shape query = Shape.Core(point0, point1, radius);
            int count = 0;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                Shape shape = c.WorldShape();
                if (shape.Touches(query.min, query.max, 0f) && shape.Distance(point0, point1, out _, false) - radius <= 0f) results[count++] = c;
            }
            return count;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Shape query = Shape.Core(position, position, radius);
            int count = 0;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                Shape shape = c.WorldShape();
                if (shape.Touches(query.min, query.max, 0f) && shape.Distance(position, out _, out _) - radius <= 0f) results[count++] = c;
            }
            return count;
        }

        // The live colliders a query may see.
        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            Collider.All.RemoveAll(c => c == null);
            List<Collider> list = new List<Collider>();
            if ((layerMask & 1) == 0) return list;
            foreach (Collider c in Collider.All)
            {
                if (c.Usable && !(c.isTrigger && query == QueryTriggerInteraction.Ignore)) list.Add(c);
            }
            return list;
        }

        private static int CopyHits(RaycastHit[] results)
        {
            int count = Math.Min(results.Length, found.Count);
            found.CopyTo(0, results, 0, count);
            return count;
        }

        // Moves segment p0-p1 swollen by radius along direction and gathers into `found`, nearest first,
        // where it first touches each collider. Colliders it starts in are reported at distance 0 with
        // the normal against the direction (when withStart), or not at all.
        private static void Sweep(Vector3 p0, Vector3 p1, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction query, bool withStart)
        {
            found.Clear();
            Vector3 dir = direction.normalized;
            foreach (Collider c in Candidates(layerMask, query))
            {
                if (SweepOne(c.WorldShape(), p0, p1, radius, dir, maxDistance, withStart, out RaycastHit hit))
                {
                    hit.hitCollider = c;
                    found.Add(hit);
                }
            }
            found.Sort((m, n) => m.distance.CompareTo(n.distance));
        }

        private static bool SweepOne(Shape shape, Vector3 p0, Vector3 p1, float radius, Vector3 dir, float maxDistance,
            bool withStart, out RaycastHit hit)
        {
            hit = default;
            float Gap(float s) => shape.Distance(p0 + dir * s, p1 + dir * s, out _, false) - radius;
            float start = shape.Distance(p0, p1, out float at) - radius;
            if (start <= 0f)
            {
                if (!withStart) return false;
                shape.Distance(p0 + (p1 - p0) * at, out Vector3 inside, out _);
                hit.point = inside;
                hit.normal = dir * -1f;
                return true;
            }

            // Past this travel the query has gone beyond the collider, so the search stops there.
            Vector3 mid = (shape.min + shape.max) * 0.5f;
            float reach = Vector3.Dot(mid - p0, dir) + (shape.max - shape.min).magnitude * 0.5f + (p1 - p0).magnitude + radius;
            float end = Math.Min(maxDistance, reach);
            if (end <= 0f) return false;
            Vector3 pad = new Vector3(radius, radius, radius);
            Vector3 lo = Shape.Min(Shape.Min(p0, p1), Shape.Min(p0 + dir * end, p1 + dir * end)) - pad;
            Vector3 hi = Shape.Max(Shape.Max(p0, p1), Shape.Max(p0 + dir * end, p1 + dir * end)) + pad;
            if (!shape.Touches(lo, hi, Touch)) return false;

            // The gap is convex in the travel: find its least value, then the first travel reaching zero.
            const float G = 0.618034f;
            float a = 0f, b = end, m1 = b - G * b, m2 = G * b, f1 = Gap(m1), f2 = Gap(m2);
            for (int i = 0; i < 34; i++)
            {
                if (f1 <= f2) { b = m2; m2 = m1; f2 = f1; m1 = b - G * (b - a); f1 = Gap(m1); }
                else { a = m1; m1 = m2; f1 = f2; m2 = a + G * (b - a); f2 = Gap(m2); }
            }
            float least = (a + b) * 0.5f;
            if (Gap(end) <= Touch) least = Math.Min(least, end);
            if (Gap(least) > Touch) return false;
            float low = 0f, high = least;
            for (int i = 0; i < 40 && high - low > 1e-6f; i++)
            {
                float s = (low + high) * 0.5f;
                if (Gap(s) <= Touch) high = s; else low = s;
            }

            shape.Distance(p0 + dir * high, p1 + dir * high, out at);
            shape.Distance(p0 + (p1 - p0) * at + dir * high, out Vector3 point, out Vector3 normal);
            hit.point = point;
            hit.normal = normal;
            hit.distance = high;
            return true;
        }

        // One physics step, run by the engine loop after each round of FixedUpdate.
        internal static void Simulate(float dt)
        {
            Collider.All.RemoveAll(c => c == null);
            Rigidbody.All.RemoveAll(r => r == null);
            foreach (Rigidbody body in Rigidbody.All.ToArray())
            {
                if (body != null && !body.isKinematic && body.gameObject != null && body.gameObject.activeInHierarchy) body.Step(dt);
            }
        }

        // Whether shape a (of the moving body) touches shape b; depth is how far a must move along
        // normal (pointing out of b) to stop overlapping, point lies on the surface between them.
        internal static bool Contact(Shape a, Shape b, out float depth, out Vector3 normal, out Vector3 point)
        {
            depth = 0f;
            normal = Vector3.up;
            point = a.a;
            if (!b.Touches(a.min, a.max, Skin)) return false;
            if (!a.box || !b.box)
            {
                bool flip = a.box;
                Shape solid = flip ? a : b, core = flip ? b : a;
                float gap = solid.Distance(core.a, core.b, out float at) - core.r;
                solid.Distance(core.a + (core.b - core.a) * at, out point, out normal);
                if (flip) normal = normal * -1f;
                depth = -gap;
                return gap <= Skin;
            }

            // Two boxes: separating axes, the face axes winning ties.
            Vector3 between = a.a - b.a;
            depth = float.MaxValue;
            for (int i = 0; i < 15; i++)
            {
                Vector3 axis = i < 3 ? Axis(a, i) : i < 6 ? Axis(b, i - 3) : Shape.Cross(Axis(a, (i - 6) / 3), Axis(b, (i - 6) % 3));
                float len = axis.magnitude;
                if (len < 1e-4f) continue;
                axis = axis * (1f / len);
                float along = Vector3.Dot(between, axis);
                float overlap = a.Reach(axis) + b.Reach(axis) - Math.Abs(along);
                if (overlap < -Skin) return false;
                if (overlap < depth - (i < 6 ? 0f : 1e-4f))
                {
                    depth = overlap;
                    normal = along < 0f ? axis * -1f : axis;
                }
            }
            Vector3 corner = a.a - a.x * (a.h.x * Math.Sign(Vector3.Dot(a.x, normal))) -
                             a.y * (a.h.y * Math.Sign(Vector3.Dot(a.y, normal))) -
                             a.z * (a.h.z * Math.Sign(Vector3.Dot(a.z, normal)));
            b.Distance(corner, out point, out _);
            return true;
        }

        private static Vector3 Axis(Shape box, int i)
        {
            return i == 0 ? box.x : i == 1 ? box.y : box.z;
        }
    }
}
