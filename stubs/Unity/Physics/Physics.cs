// Stand-in for the Unity engine, written for this project: the physics queries (Raycast, SphereCast,
// OverlapSphere) over the live colliders, RaycastHit, LayerMask with the project's layer names,
// and QueryTriggerInteraction.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity also has QueryTriggerInteraction.Collide, which is absent here; in this stub UseGlobal
    /// always lets triggers be hit, whereas Unity follows the Physics.queriesHitTriggers setting.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        /// <summary>
        /// This stub always gives the collider's own transform; Unity gives the attached
        /// rigidbody's transform when the collider has one.
        /// </summary>
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    public struct LayerMask
    {
        // Unity's built-in layers and the project's own ("Player", "Enemy", "Loot", "Decal").
        private static readonly string[] s_Names =
            { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "Player", "Enemy", "Loot", "Decal" };

        private int m_Mask;

        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int mask) { return new LayerMask { m_Mask = mask }; }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return Array.IndexOf(s_Names, layerName);
        }
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(ray.origin, 0f, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// A sphere moved along a ray; colliders it already touches at the start are not hit.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, Math.Max(0f, radius), direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            Shape probe = Shape.Capsule(position, position, radius);
            foreach (var c in PhysicsSystem.Colliders.ToArray())
            {
                if (!Accepts(c, layerMask, queryTriggerInteraction)) continue;
                if (Geometry.Contact(probe, c.WorldShape(), out _) >= 0f) found.Add(c);
            }
            return found.ToArray();
        }

        private static bool Accepts(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (!c.Live) return false;
            if (c.isTrigger && q == QueryTriggerInteraction.Ignore) return false;
            int layer = c.gameObject.layer;
            return layer >= 0 && layer < 32 && (layerMask & (1 << layer)) != 0;
        }

        private static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default(RaycastHit);
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f || maxDistance < 0f) return false;
            float best = maxDistance;
            bool found = false;
            foreach (var c in PhysicsSystem.Colliders.ToArray())
            {
                if (!Accepts(c, layerMask, q)) continue;
                if (!Geometry.Ray(origin, dir, c.WorldShape(), radius, out float t, out Vector3 n) || t > best) continue;
                best = t;
                found = true;
                hitInfo = new RaycastHit { collider = c, distance = t, normal = n, point = origin + dir * t - n * radius };
            }
            return found;
        }
    }
}
