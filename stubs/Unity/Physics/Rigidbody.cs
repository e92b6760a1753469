// Stand-in for the Unity engine, written for this project: Rigidbody (moved by PhysicsSystem.Step),
// its constraints, ForceMode and the Collision passed to OnCollisionEnter.
using System;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public sealed class Rigidbody : Component
    {
        [NonSerialized] internal Vector3 m_Velocity;
        [NonSerialized] private Vector3 m_AngularVelocity;

        public Vector3 velocity { get { return m_Velocity; } set { m_Velocity = value; } }
        public Vector3 linearVelocity { get { return m_Velocity; } set { m_Velocity = value; } }
        public Vector3 angularVelocity { get { return m_AngularVelocity; } set { m_AngularVelocity = value; } }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }

        public void AddForce(Vector3 force) { AddForce(force, ForceMode.Force); }
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force: m_Velocity += force * (Time.deltaTime / m); break;
                case ForceMode.Acceleration: m_Velocity += force * Time.deltaTime; break;
                case ForceMode.Impulse: m_Velocity += force / m; break;
                default: m_Velocity += force; break;
            }
        }

        internal override void OnCreatedInternal() { PhysicsSystem.Bodies.Add(this); }
        internal override void OnDestroyedInternal() { PhysicsSystem.Bodies.Remove(this); }
    }

    public class Collision
    {
        internal Collision(Collider other, Vector3 relativeVelocity) { collider = other; this.relativeVelocity = relativeVelocity; }

        /// The collider that was hit, seen from the object receiving the message.
        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
        public Rigidbody rigidbody { get { return collider.attachedRigidbody; } }
        public GameObject gameObject { get { var rb = rigidbody; return rb != null ? rb.gameObject : collider.gameObject; } }
        public Transform transform { get { return gameObject.transform; } }
    }
}
