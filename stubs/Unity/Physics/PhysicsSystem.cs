// Stand-in for the Unity engine, written for this project: the rigidbody step - gravity, velocity,
// pushing bodies out of the colliders they run into, and OnCollisionEnter once per new contact -
// and the registry of colliders and rigidbodies the queries run over.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class PhysicsSystem
    {
        /// Every collider and rigidbody created and not yet destroyed, in creation order.
        internal static readonly List<Collider> Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> Bodies = new List<Rigidbody>();

        // Collider pairs (by instance id, smaller first) touching at the end of the last step.
        private static HashSet<(int, int)> s_Touching = new HashSet<(int, int)>();
        private const float ContactOffset = 0.01f;

        /// <summary>
        /// Bodies only translate here: there is no rotation, angular velocity, mass, drag or
        /// friction, and Step never reads the constraints, unlike Unity's solver.
        /// </summary>
        internal static void Step(float dt)
        {
            var touching = new HashSet<(int, int)>();
            var entered = new List<(Rigidbody body, Collider other, Vector3 relative)>();
            foreach (var rb in Bodies.ToArray())
            {
                if (!Object.IsAlive(rb) || rb.isKinematic || !rb.gameObject.activeInHierarchy) continue;
                if (rb.useGravity) rb.m_Velocity += Physics.gravity * dt;

                var own = new List<Collider>();
                foreach (var col in rb.GetComponentsInChildren<Collider>())
                    if (col.Live && !col.isTrigger && col.attachedRigidbody == rb) own.Add(col);
                if (own.Count == 0) { rb.transform.position += rb.m_Velocity * dt; continue; }
                Vector3 move = rb.m_Velocity * dt;
                Bounds area = own[0].WorldShape().Aabb();
                foreach (var col in own) area.Encapsulate(col.WorldShape().Aabb());
                float reach = move.magnitude + ContactOffset + 0.1f;
                area.size += new Vector3(reach, reach, reach) * 2f;
                var others = new List<Collider>();
                foreach (var col in Colliders)
                    if (col.Live && !col.isTrigger && !own.Contains(col) && col.attachedRigidbody != rb
                        && Geometry.AabbOverlap(col.WorldShape().Aabb(), area)) others.Add(col);

                float size = 0.5f;
                foreach (var col in own) size = Math.Min(size, Extent(col.WorldShape()));
                int steps = Math.Min(50, Math.Max(1, (int)Math.Ceiling(move.magnitude / Math.Max(0.02f, size * 0.5f))));
                Transform t = rb.transform;
                for (int s = 0; s < steps; s++)
                {
                    t.position += rb.m_Velocity * (dt / steps);
                    foreach (var mine in own)
                        foreach (var other in others)
                        {
                            float depth = Geometry.Contact(mine.WorldShape(), other.WorldShape(), out Vector3 n);
                            if (depth <= -ContactOffset) continue;
                            var key = Key(mine, other);
                            if (touching.Add(key) && !s_Touching.Contains(key))
                            {
                                var otherRb = other.attachedRigidbody;
                                Vector3 otherVelocity = otherRb != null && !otherRb.isKinematic ? otherRb.m_Velocity : Vector3.zero;
                                entered.Add((rb, other, rb.m_Velocity - otherVelocity));
                            }
                            if (depth <= 0f) continue;
                            t.position += n * depth;
                            float into = Vector3.Dot(rb.m_Velocity, n);
                            if (into < 0f) rb.m_Velocity -= n * into;
                        }
                }
            }
            s_Touching = touching;

            // Only OnCollisionEnter is sent. Unity also sends OnCollisionStay and OnCollisionExit,
            // and here trigger colliders neither block bodies nor raise OnTriggerEnter.
            foreach (var e in entered)
            {
                SendEnter(e.body.gameObject, new Collision(e.relative));
                var otherRb = e.other.attachedRigidbody;
                SendEnter(otherRb != null ? otherRb.gameObject : e.other.gameObject, new Collision(-e.relative));
            }
        }

        private static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        // The smallest half-size of a shape, which bounds how far it may move in one sub-step.
        private static float Extent(Shape s)
        {
            if (!s.IsBox) return Math.Max(s.Radius, 0.01f);
            return Math.Max(0.01f, Math.Min(s.Extents.x, Math.Min(s.Extents.y, s.Extents.z)));
        }

        private static void SendEnter(GameObject g, Collision collision)
        {
            if (!Object.IsAlive(g)) return;
            foreach (var c in g.m_Components.ToArray())
                if (c is MonoBehaviour mb && Object.IsAlive(mb)) Engine.Invoke(mb, "OnCollisionEnter", collision);
        }

        internal static void Reset()
        {
            Colliders.Clear();
            Bodies.Clear();
            s_Touching.Clear();
            Physics.gravity = new Vector3(0f, -9.81f, 0f);
        }
    }
}
