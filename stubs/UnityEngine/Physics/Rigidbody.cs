// Stand-in for Unity's Rigidbody: velocity, forces and gravity, integrated by Physics.Simulate each fixed step.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    [System.Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
        FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public partial class Rigidbody : Component
    {
        internal static readonly HashSet<Rigidbody> all = new HashSet<Rigidbody>();
        public Vector3 velocity, angularVelocity;
        public float mass = 1f, drag, angularDrag = 0.05f, maxAngularVelocity = 7f, sleepThreshold = 0.005f;
        public bool useGravity = true;
        [SerializeField] bool kinematic;
        // As in Unity, a body made kinematic keeps no velocity, so it starts at rest when made dynamic again.
        public bool isKinematic
        {
            get => kinematic;
            set { kinematic = value; if (value) { velocity = angularVelocity = accel = angularAccel = Vector3.zero; } }
        }
        public RigidbodyConstraints constraints;
        Vector3 accel, angularAccel;

        public Rigidbody() { all.Add(this); }
        protected internal override void OnDestroyInternal() => all.Remove(this);

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: accel += force / mass; break;
                case ForceMode.Acceleration: accel += force; break;
                case ForceMode.Impulse: velocity += force / mass; break;
                default: velocity += force; break;
            }
        }

        // No inertia tensor is known: torque acts on a unit inertia scaled by mass.
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: angularAccel += torque / mass; break;
                case ForceMode.Acceleration: angularAccel += torque; break;
                case ForceMode.Impulse: angularVelocity += torque / mass; break;
                default: angularVelocity += torque; break;
            }
        }

        internal void Integrate(float dt)
        {
            if (useGravity) accel += Physics.gravity;
            velocity = (velocity + accel * dt) * Mathf.Clamp01(1f - drag * dt);
            angularVelocity = (angularVelocity + angularAccel * dt) * Mathf.Clamp01(1f - angularDrag * dt);
            accel = angularAccel = Vector3.zero;
            if (angularVelocity.magnitude > maxAngularVelocity) angularVelocity = angularVelocity.normalized * maxAngularVelocity;
            for (int i = 0; i < 3; i++)
            {
                if (((int)constraints & (2 << i)) != 0) velocity[i] = 0f;
                if (((int)constraints & (16 << i)) != 0) angularVelocity[i] = 0f;
            }
            var t = transform;
            t.position += velocity * dt;
            float w = angularVelocity.magnitude;
            if (w > 0f) t.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, angularVelocity / w) * t.rotation;
        }
    }
}
