// Stand-in for the Unity engine, written for this project: the collision geometry behind the
// colliders - a world shape (an oriented box, or a capsule given by a segment and a radius, a
// sphere being a capsule of zero length), ray tests, closest points and shape-vs-shape contacts.
using System;

namespace UnityEngine
{
    internal struct Shape
    {
        public bool IsBox;
        public Vector3 Center;      // box
        public Quaternion Rotation; // box
        public Vector3 Extents;     // box half size
        public Vector3 A, B;        // capsule segment (A == B for a sphere)
        public float Radius;        // capsule

        public static Shape Box(Vector3 center, Quaternion rotation, Vector3 extents)
        {
            return new Shape { IsBox = true, Center = center, Rotation = rotation, Extents = extents, A = center, B = center };
        }
        public static Shape Capsule(Vector3 a, Vector3 b, float radius)
        {
            return new Shape { A = a, B = b, Radius = radius, Center = (a + b) * 0.5f, Rotation = Quaternion.identity };
        }

        public Bounds Aabb()
        {
            if (!IsBox)
            {
                Vector3 lo = Geometry.Min(A, B), hi = Geometry.Max(A, B), r = new Vector3(Radius, Radius, Radius);
                return new Bounds((lo + hi) * 0.5f, hi - lo + r * 2f);
            }
            Vector3 ax = Rotation * new Vector3(Extents.x, 0, 0), ay = Rotation * new Vector3(0, Extents.y, 0), az = Rotation * new Vector3(0, 0, Extents.z);
            Vector3 half = Geometry.Abs(ax) + Geometry.Abs(ay) + Geometry.Abs(az);
            return new Bounds(Center, half * 2f);
        }
    }

    internal static class Geometry
    {
        public static float Get(Vector3 v, int i) { return i == 0 ? v.x : (i == 1 ? v.y : v.z); }
        public static Vector3 Axis(int i) { return i == 0 ? Vector3.right : (i == 1 ? Vector3.up : Vector3.forward); }
        public static Vector3 Abs(Vector3 v) { return new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z)); }
        public static Vector3 Min(Vector3 a, Vector3 b) { return new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)); }
        public static Vector3 Max(Vector3 a, Vector3 b) { return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)); }
        public static Vector3 Along(Vector3 a, Vector3 b, float t) { return a + (b - a) * t; }
        static Vector3 Clamp(Vector3 p, Vector3 e)
        {
            return new Vector3(Mathf.Clamp(p.x, -e.x, e.x), Mathf.Clamp(p.y, -e.y, e.y), Mathf.Clamp(p.z, -e.z, e.z));
        }

        public static bool AabbOverlap(Bounds a, Bounds b)
        {
            Vector3 amin = a.min, amax = a.max, bmin = b.min, bmax = b.max;
            return amin.x <= bmax.x && amax.x >= bmin.x && amin.y <= bmax.y && amax.y >= bmin.y && amin.z <= bmax.z && amax.z >= bmin.z;
        }

        /// The t in [0,1] where a convex function is smallest (golden-section search).
        static float MinOnUnit(Func<float, float> f)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) * 0.381966f, m2 = hi - (hi - lo) * 0.381966f;
                if (f(m1) <= f(m2)) hi = m2; else lo = m1;
            }
            float t = (lo + hi) * 0.5f, best = f(t);
            if (f(0f) <= best) { t = 0f; best = f(0f); }
            if (f(1f) < best) t = 1f;
            return t;
        }

        public static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }

        // ---------------- contacts ----------------

        /// How deep shape a sits in shape b (negative: the gap between them), and the normal
        /// pointing from b towards a, along which a must move by depth to come free.
        public static float Contact(Shape a, Shape b, out Vector3 normal)
        {
            if (!a.IsBox && !b.IsBox) return CapsuleCapsule(a, b, out normal);
            if (!a.IsBox) return CapsuleBox(a, b, out normal);
            if (!b.IsBox) { float d = CapsuleBox(b, a, out normal); normal = -normal; return d; }
            return BoxBox(a, b, out normal);
        }

        static float CapsuleCapsule(Shape a, Shape b, out Vector3 normal)
        {
            Vector3 pa;
            if ((a.B - a.A).sqrMagnitude < 1e-12f) pa = a.A;
            else
            {
                float s = MinOnUnit(t => { Vector3 p = Geometry.Along(a.A, a.B, t); return (p - ClosestOnSegment(p, b.A, b.B)).sqrMagnitude; });
                pa = Geometry.Along(a.A, a.B, s);
            }
            Vector3 pb = ClosestOnSegment(pa, b.A, b.B);
            Vector3 d = pa - pb;
            float dist = d.magnitude;
            normal = dist > 1e-6f ? d / dist : Vector3.up;
            return a.Radius + b.Radius - dist;
        }

        static float CapsuleBox(Shape c, Shape box, out Vector3 normal)
        {
            Quaternion inv = Quaternion.Inverse(box.Rotation);
            Vector3 la = inv * (c.A - box.Center), lb = inv * (c.B - box.Center), e = box.Extents;
            float t = (lb - la).sqrMagnitude < 1e-12f ? 0f
                : MinOnUnit(x => { Vector3 p = Geometry.Along(la, lb, x); return (p - Clamp(p, e)).sqrMagnitude; });
            Vector3 lp = Geometry.Along(la, lb, t);
            Vector3 diff = lp - Clamp(lp, e);
            float dist = diff.magnitude;
            if (dist > 1e-6f)
            {
                normal = box.Rotation * (diff / dist);
                return c.Radius - dist;
            }
            // The segment itself enters the box: push out through the nearest face.
            float best = float.MaxValue; Vector3 n = Vector3.up;
            for (int i = 0; i < 3; i++)
            {
                float lo = Math.Min(Get(la, i), Get(lb, i)), hi = Math.Max(Get(la, i), Get(lb, i)), ei = Get(e, i);
                float up = ei - lo + c.Radius, down = hi + ei + c.Radius;
                if (up < best) { best = up; n = Axis(i); }
                if (down < best) { best = down; n = -Axis(i); }
            }
            normal = box.Rotation * n;
            return best;
        }

        static float BoxBox(Shape a, Shape b, out Vector3 normal)
        {
            Vector3[] ua = { a.Rotation * Vector3.right, a.Rotation * Vector3.up, a.Rotation * Vector3.forward };
            Vector3[] ub = { b.Rotation * Vector3.right, b.Rotation * Vector3.up, b.Rotation * Vector3.forward };
            Vector3 between = a.Center - b.Center;
            float best = float.MaxValue; normal = Vector3.up;
            for (int k = 0; k < 15; k++)
            {
                Vector3 l = k < 3 ? ua[k] : k < 6 ? ub[k - 3] : Vector3.Cross(ua[(k - 6) / 3], ub[(k - 6) % 3]);
                float len = l.magnitude;
                if (len < 1e-4f) continue;
                l /= len;
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++)
                {
                    ra += Get(a.Extents, i) * Math.Abs(Vector3.Dot(ua[i], l));
                    rb += Get(b.Extents, i) * Math.Abs(Vector3.Dot(ub[i], l));
                }
                float sep = Vector3.Dot(between, l);
                float overlap = ra + rb - Math.Abs(sep);
                if (overlap < best) { best = overlap; normal = sep >= 0f ? l : -l; }
            }
            return best;
        }

        // ---------------- rays ----------------

        /// A ray (unit direction) against a shape grown by `grow`. A ray starting inside finds nothing.
        public static bool Ray(Vector3 o, Vector3 d, Shape s, float grow, out float dist, out Vector3 normal)
        {
            if (!s.IsBox) return RayCapsule(o, d, s.A, s.B, s.Radius + grow, out dist, out normal);
            Quaternion inv = Quaternion.Inverse(s.Rotation);
            Vector3 lo = inv * (o - s.Center), ld = inv * d;
            bool hit;
            Vector3 n;
            if (grow <= 0f) hit = RayBox(lo, ld, s.Extents, out dist, out n);
            else
            {
                // The box grown by a sphere: three boxes each grown along one axis, and its twelve
                // edges as capsules (their ends are the rounded corners).
                dist = float.MaxValue; n = Vector3.zero; hit = false;
                if ((lo - Clamp(lo, s.Extents)).magnitude <= grow) { normal = Vector3.zero; return false; }
                for (int i = 0; i < 3; i++)
                {
                    Vector3 e = s.Extents + Axis(i) * grow;
                    if (RayBox(lo, ld, e, out float t, out Vector3 tn) && t < dist) { dist = t; n = tn; hit = true; }
                    int j = (i + 1) % 3, k = (i + 2) % 3;
                    for (int sj = -1; sj <= 1; sj += 2)
                        for (int sk = -1; sk <= 1; sk += 2)
                        {
                            Vector3 mid = Axis(j) * (sj * Get(s.Extents, j)) + Axis(k) * (sk * Get(s.Extents, k));
                            Vector3 along = Axis(i) * Get(s.Extents, i);
                            if (RayCapsule(lo, ld, mid - along, mid + along, grow, out t, out tn) && t < dist) { dist = t; n = tn; hit = true; }
                        }
                }
            }
            normal = s.Rotation * n;
            return hit;
        }

        static bool RayBox(Vector3 o, Vector3 d, Vector3 e, out float dist, out Vector3 normal)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            dist = 0f; normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float oi = Get(o, i), di = Get(d, i), ei = Get(e, i);
                if (Math.Abs(di) < 1e-9f) { if (Math.Abs(oi) > ei) return false; continue; }
                float t1 = (-ei - oi) / di, t2 = (ei - oi) / di;
                float enter = Math.Min(t1, t2), exit = Math.Max(t1, t2);
                if (enter > tmin) { tmin = enter; axis = i; }
                if (exit < tmax) tmax = exit;
            }
            if (axis < 0 || tmin > tmax || tmin < 0f) return false; // miss, or the origin is inside
            dist = tmin;
            normal = Axis(axis) * (Get(d, axis) > 0f ? -1f : 1f);
            return true;
        }

        static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = m.sqrMagnitude - r * r;
            t = 0f;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            return t >= 0f;
        }

        static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float dist, out Vector3 normal)
        {
            dist = float.MaxValue; normal = Vector3.zero;
            if ((o - ClosestOnSegment(o, a, b)).magnitude < r) return false; // starts inside
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len > 1e-6f)
            {
                // The side of the cylinder: take out the axis part and solve in the plane across it.
                Vector3 u = ab / len, w = o - a;
                Vector3 dp = d - u * Vector3.Dot(d, u), wp = w - u * Vector3.Dot(w, u);
                float qa = dp.sqrMagnitude, qb = 2f * Vector3.Dot(wp, dp), qc = wp.sqrMagnitude - r * r;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float t = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(w + d * t, u);
                    if (t >= 0f && along >= 0f && along <= len)
                    {
                        dist = t;
                        normal = ((o + d * t) - (a + u * along)).normalized;
                    }
                }
            }
            foreach (var c in new[] { a, b })
                if (RaySphere(o, d, c, r, out float ts) && ts < dist) { dist = ts; normal = ((o + d * ts) - c).normalized; }
            return dist < float.MaxValue;
        }
    }
}
