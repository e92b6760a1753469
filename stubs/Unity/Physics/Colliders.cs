// Stand-in for the Unity engine, written for this project: the colliders (box, sphere, capsule) and
// CharacterController, a Y capsule whose Move stops at other colliders, slides along walls, steps
// up small ledges and stands on the ground.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        internal bool m_Enabled = true;
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }

        /// Counts in queries and collisions: enabled, alive, on an active object.
        internal bool Live { get { return m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy; } }
        internal abstract Shape WorldShape();

        internal override void OnCreatedInternal() { PhysicsSystem.Colliders.Add(this); }
        internal override void OnDestroyedInternal() { PhysicsSystem.Colliders.Remove(this); }

        internal static float MaxAbs(float a, float b) { return Math.Max(Math.Abs(a), Math.Abs(b)); }

        /// A capsule along one local axis (0 X, 1 Y, 2 Z), scaled by the transform.
        internal Shape CapsuleShape(Vector3 center, float radius, float height, int direction)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            Vector3 c = t.TransformPoint(center);
            float axisScale = Math.Abs(Geometry.Get(s, direction));
            float r = radius * (direction == 0 ? MaxAbs(s.y, s.z) : direction == 1 ? MaxAbs(s.x, s.z) : MaxAbs(s.x, s.y));
            float half = Math.Max(0f, height * axisScale * 0.5f - r);
            Vector3 axis = t.rotation * Geometry.Axis(direction);
            return Shape.Capsule(c - axis * half, c + axis * half, r);
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override Shape WorldShape()
        {
            Transform t = transform;
            return Shape.Box(t.TransformPoint(center), t.rotation, Geometry.Abs(Vector3.Scale(size, t.lossyScale)) * 0.5f);
        }
    }

    public sealed class SphereCollider : Collider
    {
        /// <summary>
        /// center has no setter in this stub, unlike Unity's SphereCollider, so the sphere is
        /// always centred on its transform's position.
        /// </summary>
        public Vector3 center { get; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        internal override Shape WorldShape()
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            Vector3 c = t.TransformPoint(center);
            return Shape.Capsule(c, c, radius * Math.Max(Math.Abs(s.x), MaxAbs(s.y, s.z)));
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// The axis of the capsule: 0 X, 1 Y, 2 Z.
        public int direction { get; } = 1;

        /// <summary>
        /// direction has no setter in this stub and stays 1, so this capsule always lies along
        /// local Y; Unity's CapsuleCollider lets direction be set to 0, 1 or 2.
        /// </summary>
        internal override Shape WorldShape() { return CapsuleShape(center, radius, height, direction); }
    }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public sealed class CharacterController : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float stepOffset = 0.3f;
        public float skinWidth = 0.08f;

        [NonSerialized] private bool m_Grounded;
        [NonSerialized] private Vector3 m_Velocity;
        public bool isGrounded { get { return m_Grounded; } }
        public Vector3 velocity { get { return m_Velocity; } }

        const float Eps = 1e-4f;

        internal override Shape WorldShape() { return CapsuleShape(center, radius, height, 1); }

        [NonSerialized] private Shape m_StartShape;

        // The world capsule with the transform at `pos` (`now` being where it stands).
        private Shape ShapeAt(Vector3 pos, Vector3 now)
        {
            Shape s = m_StartShape;
            Vector3 d = pos - now;
            s.A += d; s.B += d; s.Center += d;
            return s;
        }

        /// <summary>
        /// Unlike Unity's CharacterController, this Move sends no OnControllerColliderHit message
        /// for the colliders it hits. It also has no slopeLimit; in Unity that limit, 45 degrees by
        /// default, stops the controller from climbing steeper slopes.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!Live) return CollisionFlags.None;
            Transform t = transform;
            Vector3 start = t.position;
            Shape here = m_StartShape = WorldShape();
            float reach = motion.magnitude + stepOffset + skinWidth + 0.1f;
            Bounds area = here.Aabb();
            area.size += new Vector3(reach, reach, reach) * 2f;
            var obstacles = new List<Shape>();
            foreach (var c in PhysicsSystem.Colliders)
            {
                if (c == this || !c.Live || c.isTrigger || c.transform.IsChildOf(t)) continue;
                Shape s = c.WorldShape();
                if (Geometry.AabbOverlap(s.Aabb(), area)) obstacles.Add(s);
            }

            CollisionFlags flags = CollisionFlags.None;
            Vector3 pos = Resolve(start, start, obstacles, ref flags);
            flags = CollisionFlags.None;
            float step = Math.Max(0.01f, ShapeAt(pos, start).Radius * 0.5f);

            Vector3 horizontal = new Vector3(motion.x, 0f, motion.z);
            float raised = 0f;
            if (horizontal.sqrMagnitude > 1e-12f)
            {
                // Step up first (when standing), slide across, then come down again.
                if (m_Grounded && motion.y <= 0f && stepOffset > 0f) raised = Sweep(ref pos, start, Vector3.up, stepOffset, step, obstacles, out _);
                int n = Math.Min(200, (int)Math.Ceiling(horizontal.magnitude / step));
                for (int i = 0; i < n; i++) pos = Resolve(pos + horizontal / n, start, obstacles, ref flags);
            }
            float vertical = motion.y - raised;
            if (vertical != 0f)
            {
                Sweep(ref pos, start, vertical > 0f ? Vector3.up : Vector3.down, Math.Abs(vertical), step, obstacles, out bool blocked);
                if (blocked) flags |= vertical > 0f ? CollisionFlags.Above : CollisionFlags.Below;
            }

            m_Grounded = (flags & CollisionFlags.Below) != 0
                || (motion.y <= 0f && Blocked(pos + Vector3.down * Math.Max(skinWidth, 0.01f), start, Vector3.down, obstacles));
            t.position = pos;
            m_Velocity = Time.deltaTime > 0f ? (pos - start) / Time.deltaTime : Vector3.zero;
            return flags;
        }

        // Pushes the capsule at `pos` out of every obstacle it sinks into, along the contact normal.
        private Vector3 Resolve(Vector3 pos, Vector3 now, List<Shape> obstacles, ref CollisionFlags flags)
        {
            for (int iter = 0; iter < 4; iter++)
            {
                bool pushed = false;
                foreach (var o in obstacles)
                {
                    float depth = Geometry.Contact(ShapeAt(pos, now), o, out Vector3 n);
                    if (depth <= Eps) continue;
                    pos += n * depth;
                    pushed = true;
                    flags |= n.y > 0.7f ? CollisionFlags.Below : n.y < -0.7f ? CollisionFlags.Above : CollisionFlags.Sides;
                }
                if (!pushed) break;
            }
            return pos;
        }

        // Something at `pos` that the capsule sinks into while moving along dir.
        private bool Blocked(Vector3 pos, Vector3 now, Vector3 dir, List<Shape> obstacles)
        {
            foreach (var o in obstacles)
                if (Geometry.Contact(ShapeAt(pos, now), o, out Vector3 n) > Eps && Vector3.Dot(n, dir) < -0.05f) return true;
            return false;
        }

        // Moves straight along dir up to dist, stopping where it would sink into something;
        // returns the distance moved.
        private float Sweep(ref Vector3 pos, Vector3 now, Vector3 dir, float dist, float step, List<Shape> obstacles, out bool blocked)
        {
            Vector3 from = pos;
            float moved = 0f;
            blocked = false;
            int n = Math.Min(200, Math.Max(1, (int)Math.Ceiling(dist / step)));
            for (int i = 1; i <= n; i++)
            {
                float target = dist * i / n;
                if (Blocked(from + dir * target, now, dir, obstacles))
                {
                    float lo = moved, hi = target;
                    for (int k = 0; k < 20; k++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        if (Blocked(from + dir * mid, now, dir, obstacles)) hi = mid; else lo = mid;
                    }
                    moved = lo;
                    blocked = true;
                    // Back off the last sliver so the capsule just touches (flat ground: exactly).
                    foreach (var o in obstacles)
                    {
                        float depth = Geometry.Contact(ShapeAt(from + dir * moved, now), o, out Vector3 nrm);
                        float facing = -Vector3.Dot(nrm, dir);
                        if (depth > 0f && facing > 0.05f) moved -= Math.Min(depth / facing, Eps * 2f);
                    }
                    break;
                }
                moved = target;
            }
            pos = from + dir * moved;
            return moved;
        }
    }
}
