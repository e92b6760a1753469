// Stand-in for the Unity engine, written for this project: Rigidbody (moved by PhysicsSystem.Step),
// its constraints and the Collision passed to OnCollisionEnter.
using System;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezeRotationX = 16, FreezeRotationZ = 64
    }

    public sealed class Rigidbody : Component
    {
        [NonSerialized] internal Vector3 m_Velocity;

        public bool useGravity { get; } = true;
        public bool isKinematic { get; set; }
        public RigidbodyConstraints constraints { get; set; }

        internal override void OnCreatedInternal() { PhysicsSystem.Bodies.Add(this); }
        internal override void OnDestroyedInternal() { PhysicsSystem.Bodies.Remove(this); }
    }

    public class Collision
    {
        internal Collision(Vector3 relativeVelocity) { this.relativeVelocity = relativeVelocity; }

        public Vector3 relativeVelocity { get; }
    }
}
