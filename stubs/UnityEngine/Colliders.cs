// Plain stand-in for Unity's engine colliders (Collider, CapsuleCollider, BoxCollider, SphereCollider),
// written from the plug-in's callers. Each collider hands Physics its shape in world space.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        // Every collider ever created; destroyed ones are dropped when Physics next looks.
        internal static readonly List<Collider> All = new List<Collider>();

        protected Collider()
        {
            All.Add(this);
        }

        public bool enabled { get; } = true;
        public bool isTrigger { get; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        public Bounds bounds
        {
            get
            {
                Shape shape = WorldShape();
                return new Bounds((shape.min + shape.max) * 0.5f, shape.max - shape.min);
            }
        }

        // The point of the collider nearest to position; position itself when it lies inside.
        public Vector3 ClosestPoint(Vector3 position)
        {
            return WorldShape().Distance(position, out Vector3 closest, out _) <= 0f ? position : closest;
        }

        internal bool Usable => this != null && enabled && gameObject != null && gameObject.activeInHierarchy;

        internal abstract Shape WorldShape();

        internal static float MaxAbs(float a, float b)
        {
            return Math.Max(Math.Abs(a), Math.Abs(b));
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        // Along local Y: the radius scales with the larger of X and Z, the height with Y.
        internal override Shape WorldShape()
        {
            Transform t = transform;
            Vector3 scale = t.lossyScale;
            float r = radius * MaxAbs(scale.x, scale.z);
            float half = Math.Max(0f, height * Math.Abs(scale.y) * 0.5f - r);
            Vector3 c = t.TransformPoint(center);
            Vector3 up = t.rotation * Vector3.up;
            return Shape.Core(c + up * half, c - up * half, r);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; }
        public float radius { get; set; } = 0.5f;

        internal override Shape WorldShape()
        {
            Transform t = transform;
            Vector3 scale = t.lossyScale;
            Vector3 c = t.TransformPoint(center);
            return Shape.Core(c, c, radius * MaxAbs(MaxAbs(scale.x, scale.y), scale.z));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        // Turned by the transform's rotation and sized by its lossy scale.
        internal override Shape WorldShape()
        {
            Transform t = transform;
            Vector3 scale = t.lossyScale;
            Quaternion q = t.rotation;
            Vector3 half = new Vector3(Math.Abs(size.x * scale.x), Math.Abs(size.y * scale.y), Math.Abs(size.z * scale.z)) * 0.5f;
            return Shape.Box(t.TransformPoint(center), q * new Vector3(1f, 0f, 0f), q * Vector3.up, q * Vector3.forward, half);
        }
    }

    // A convex shape in world space: a segment a-b swollen by r (sphere when a == b, ray when r == 0
    // too), or a box centred at a with unit axes x, y, z and half extents h.
    internal struct Shape
    {
        public bool box;
        public Vector3 a, b, x, y, z, h, min, max;
        public float r;

        public static Shape Core(Vector3 a, Vector3 b, float r)
        {
            Vector3 pad = new Vector3(r, r, r);
            return new Shape { a = a, b = b, r = r, min = Min(a, b) - pad, max = Max(a, b) + pad };
        }

        public static Shape Box(Vector3 c, Vector3 x, Vector3 y, Vector3 z, Vector3 h)
        {
            Vector3 e = new Vector3(
                Math.Abs(x.x) * h.x + Math.Abs(y.x) * h.y + Math.Abs(z.x) * h.z,
                Math.Abs(x.y) * h.x + Math.Abs(y.y) * h.y + Math.Abs(z.y) * h.z,
                Math.Abs(x.z) * h.x + Math.Abs(y.z) * h.y + Math.Abs(z.z) * h.z);
            return new Shape { box = true, a = c, b = c, x = x, y = y, z = z, h = h, min = c - e, max = c + e };
        }

        // Signed distance from p to the surface (negative inside), the nearest surface point and the
        // outward normal there.
        public float Distance(Vector3 p, out Vector3 closest, out Vector3 normal)
        {
            if (!box)
            {
                Vector3 ab = b - a;
                float len2 = Vector3.Dot(ab, ab);
                float t = len2 > 1e-12f ? Math.Clamp(Vector3.Dot(p - a, ab) / len2, 0f, 1f) : 0f;
                Vector3 axis = a + ab * t;
                Vector3 v = p - axis;
                float len = v.magnitude;
                normal = len > 1e-6f ? v * (1f / len) : Perpendicular(ab);
                closest = axis + normal * r;
                return len - r;
            }

            Vector3 d = p - a;
            float px = Vector3.Dot(d, x), py = Vector3.Dot(d, y), pz = Vector3.Dot(d, z);
            float qx = Math.Abs(px) - h.x, qy = Math.Abs(py) - h.y, qz = Math.Abs(pz) - h.z;
            float cx = Math.Clamp(px, -h.x, h.x), cy = Math.Clamp(py, -h.y, h.y), cz = Math.Clamp(pz, -h.z, h.z);
            float most = Math.Max(qx, Math.Max(qy, qz));
            if (most > 0f)
            {
                closest = a + x * cx + y * cy + z * cz;
                Vector3 off = p - closest;
                float dist = off.magnitude;
                if (dist > 1e-4f)
                {
                    normal = off * (1f / dist);
                    return dist;
                }
            }

            // Inside or on the surface: the nearest face gives point and normal.
            if (qx >= qy && qx >= qz)
            {
                cx = px < 0f ? -h.x : h.x;
                normal = px < 0f ? x * -1f : x;
            }
            else if (qy >= qz)
            {
                cy = py < 0f ? -h.y : h.y;
                normal = py < 0f ? y * -1f : y;
            }
            else
            {
                cz = pz < 0f ? -h.z : h.z;
                normal = pz < 0f ? z * -1f : z;
            }
            closest = a + x * cx + y * cy + z * cz;
            return most;
        }

        // The least signed distance from any point of segment p0-p1 to the surface, and where on the
        // segment (0..1) it is; golden-section search, as that distance is convex along the segment.
        // A segment lying along a face is nearest over a stretch: with middle, at is the stretch's
        // middle (within 1e-4 of the least), so the normal there is the face's and not an edge's.
        public float Distance(Vector3 p0, Vector3 p1, out float at, bool middle = true)
        {
            at = 0f;
            Vector3 seg = p1 - p0;
            if (seg.sqrMagnitude < 1e-12f) return Distance(p0, out _, out _);
            const float G = 0.618034f;
            float lo = 0f, hi = 1f, m1 = 1f - G, m2 = G;
            float f1 = Distance(p0 + seg * m1, out _, out _), f2 = Distance(p0 + seg * m2, out _, out _);
            for (int i = 0; i < 32; i++)
            {
                if (f1 <= f2)
                {
                    hi = m2; m2 = m1; f2 = f1;
                    m1 = hi - G * (hi - lo);
                    f1 = Distance(p0 + seg * m1, out _, out _);
                }
                else
                {
                    lo = m1; m1 = m2; f1 = f2;
                    m2 = lo + G * (hi - lo);
                    f2 = Distance(p0 + seg * m2, out _, out _);
                }
            }
            at = (lo + hi) * 0.5f;
            if (!middle) return Math.Min(f1, f2);
            float least = Math.Min(f1, f2);
            float first = Edge(p0, seg, least + 1e-4f, at, 0f), last = Edge(p0, seg, least + 1e-4f, at, 1f);
            at = (first + last) * 0.5f;
            return least;
        }

        // Bisects from inner (within level) towards outer for where the distance rises past level.
        private float Edge(Vector3 p0, Vector3 seg, float level, float inner, float outer)
        {
            if (Distance(p0 + seg * outer, out _, out _) <= level) return outer;
            for (int i = 0; i < 16; i++)
            {
                float mid = (inner + outer) * 0.5f;
                if (Distance(p0 + seg * mid, out _, out _) <= level) inner = mid; else outer = mid;
            }
            return inner;
        }

        // Half the width of the box measured along unit direction n.
        public float Reach(Vector3 n)
        {
            return h.x * Math.Abs(Vector3.Dot(x, n)) + h.y * Math.Abs(Vector3.Dot(y, n)) + h.z * Math.Abs(Vector3.Dot(z, n));
        }

        public bool Touches(Vector3 lo, Vector3 hi, float margin)
        {
            return lo.x <= max.x + margin && hi.x >= min.x - margin && lo.y <= max.y + margin &&
                   hi.y >= min.y - margin && lo.z <= max.z + margin && hi.z >= min.z - margin;
        }

        public static Vector3 Min(Vector3 p, Vector3 q)
        {
            return new Vector3(Math.Min(p.x, q.x), Math.Min(p.y, q.y), Math.Min(p.z, q.z));
        }

        public static Vector3 Max(Vector3 p, Vector3 q)
        {
            return new Vector3(Math.Max(p.x, q.x), Math.Max(p.y, q.y), Math.Max(p.z, q.z));
        }

        public static Vector3 Cross(Vector3 p, Vector3 q)
        {
            return new Vector3(p.y * q.z - p.z * q.y, p.z * q.x - p.x * q.z, p.x * q.y - p.y * q.x);
        }

        private static Vector3 Perpendicular(Vector3 axis)
        {
            Vector3 n = Cross(axis, new Vector3(1f, 0f, 0f));
            if (n.sqrMagnitude < 1e-10f) n = Cross(axis, Vector3.forward);
            return n.sqrMagnitude < 1e-10f ? Vector3.up : n.normalized;
        }
    }
}
