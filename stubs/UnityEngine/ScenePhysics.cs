// Stand-in for Unity's physics queries and bodies: Collider, BoxCollider (exact ray tests
// against the box under its transform, world bounds), RaycastHit, Physics (rays over
// the enabled colliders of active objects; layer masks are not kept) and Rigidbody (velocity
// changed by forces by ForceMode). There is no solver: Physics.Simulate only moves free bodies by
// their velocities and gravity, for a host that wants things to fall and swing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public struct RaycastHit
    {
        private Collider? m_Collider;

        internal RaycastHit(Vector3 point, Vector3 normal, float distance, Collider collider)
        {
            this.point = point;
            this.normal = normal;
            this.distance = distance;
            m_Collider = collider;
        }

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider? collider => m_Collider;
        public Transform? transform => m_Collider is null ? null : m_Collider.transform;
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> s_All = new List<Collider>();

        public Collider() { s_All.Add(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        internal bool InScene => !m_Destroyed && enabled && gameObject.activeInHierarchy;

        // The Rigidbody on this object or the nearest one above it.
        public Rigidbody? attachedRigidbody
        {
            get
            {
                for (Transform? t = transform; t is not null; t = t.parent)
                {
                    Rigidbody? rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb is not null) return rb;
                }
                return null;
            }
        }

        // The world box around the shape; empty while the collider is off or its object inactive.
        public Bounds bounds => InScene ? ShapeBounds() : default(Bounds);

        internal virtual Bounds ShapeBounds() => new Bounds(transform.position, Vector3.zero);

        // The entry distance along a unit direction, for a ray starting outside the shape.
        internal virtual bool CastShape(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }

        // A ray that starts inside the shape does not hit it, as in Unity.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            Vector3 dir = ray.direction;
            if (!InScene || dir.sqrMagnitude < 1E-12f) return false;
            if (!CastShape(ray.origin, dir, out float distance, out Vector3 normal) || distance > maxDistance) return false;
            hitInfo = new RaycastHit(ray.origin + dir * distance, normal, distance, this);
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        private Vector3 HalfSize => new Vector3(Math.Abs(size.x), Math.Abs(size.y), Math.Abs(size.z)) * 0.5f;

        internal override Bounds ShapeBounds()
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 c = center, e = HalfSize;
            var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                b.Encapsulate(m.MultiplyPoint3x4(new Vector3(
                    c.x + ((i & 1) == 0 ? -e.x : e.x),
                    c.y + ((i & 2) == 0 ? -e.y : e.y),
                    c.z + ((i & 4) == 0 ? -e.z : e.z))));
            }
            return b;
        }

        // Slab test in the box's own space; the ray parameter there is the world distance.
        internal override bool CastShape(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Matrix4x4 w = transform.worldToLocalMatrix;
            Vector3 o = w.MultiplyPoint3x4(origin);
            Vector3 d = w.MultiplyVector(direction);
            Vector3 lo = center - HalfSize, hi = center + HalfSize;
            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = Get(o, i), di = Get(d, i), loi = Get(lo, i), hii = Get(hi, i);
                if (Math.Abs(di) < 1E-12f)
                {
                    if (oi < loi || oi > hii) return false;
                    continue;
                }
                float t1 = (loi - oi) / di, t2 = (hii - oi) / di;
                float s = -1f;   // entering through the low face
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    s = 1f;
                }
                if (t1 > tNear)
                {
                    tNear = t1;
                    axis = i;
                    sign = s;
                }
                if (t2 < tFar) tFar = t2;
                if (tNear > tFar) return false;
            }
            if (axis < 0 || tNear < 0f) return false;   // starts inside, or the box is behind
            distance = tNear;
            // A face normal goes to the world through the transpose of worldToLocal.
            normal = (new Vector3(w[axis, 0], w[axis, 1], w[axis, 2]) * sign).normalized;
            return true;
        }

        private static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        // The nearest hit along the ray. UseGlobal counts triggers (Unity's default setting).
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            bool got = false;
            foreach (RaycastHit hit in Cast(origin, direction, maxDistance, queryTriggerInteraction))
            {
                if (!got || hit.distance < hitInfo.distance) hitInfo = hit;
                got = true;
            }
            return got;
        }

        // Every collider the ray meets (each once, where it enters), nearest first.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, queryTriggerInteraction);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            Collider.s_All.RemoveAll(c => c.m_Destroyed);
            var ray = new Ray(origin, direction);
            foreach (Collider c in Collider.s_All)
            {
                if (c.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                if (c.Raycast(ray, out RaycastHit hit, maxDistance)) hits.Add(hit);
            }
            return hits;
        }

        // For the host: moves every awake, non-kinematic body on an active object by its velocity
        // over step seconds, after gravity; no contacts.
        public static void Simulate(float step)
        {
            foreach (GameObject go in new List<GameObject>(GameObject.Live))
            {
                if (!go.activeInHierarchy) continue;
                foreach (Rigidbody rb in go.GetComponents<Rigidbody>())
                    rb.Integrate(step);
            }
        }
    }

    public class Rigidbody : Component
    {
        private const float AngularDrag = 0.05f;
        private const float MaxAngularVelocity = 7f;
        private bool m_Sleeping;

        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        // The centre of mass is taken as the object's origin.
        public Vector3 worldCenterOfMass => transform.position;

        public bool IsSleeping() => m_Sleeping;
        public void WakeUp() => m_Sleeping = false;

        public void Sleep()
        {
            m_Sleeping = true;
            velocity = Vector3.zero;
            angularVelocity = Vector3.zero;
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            velocity += Change(force, mode, mass);
            m_Sleeping = false;
        }

        // The force also turns the body about its centre of mass (inertia of a ball as large as
        // its colliders).
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            velocity += Change(force, mode, mass);
            Vector3 torque = Vector3.Cross(position - worldCenterOfMass, force);
            angularVelocity += Change(torque, mode, Inertia());
            m_Sleeping = false;
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) =>
            velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        // The nearest point on the box around this body's colliders (the position itself without any).
        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            if (!ColliderBounds(out Bounds b)) return position;
            Vector3 lo = b.min, hi = b.max;
            return new Vector3(
                Mathf.Clamp(position.x, lo.x, hi.x),
                Mathf.Clamp(position.y, lo.y, hi.y),
                Mathf.Clamp(position.z, lo.z, hi.z));
        }

        private bool ColliderBounds(out Bounds bounds)
        {
            bounds = default(Bounds);
            bool any = false;
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || !ReferenceEquals(c.attachedRigidbody, this)) continue;
                if (!any) bounds = c.bounds;
                else bounds.Encapsulate(c.bounds);
                any = true;
            }
            return any;
        }

        private float Inertia()
        {
            float r = ColliderBounds(out Bounds b) ? b.extents.magnitude : 0.1f;
            return Math.Max(0.4f * mass * r * r, 1E-04f);
        }

        private static Vector3 Change(Vector3 amount, ForceMode mode, float resistance)
        {
            switch (mode)
            {
                case ForceMode.Force: return amount * (Time.fixedDeltaTime / resistance);
                case ForceMode.Acceleration: return amount * Time.fixedDeltaTime;
                case ForceMode.Impulse: return amount / resistance;
                default: return amount;
            }
        }

        internal void Integrate(float step)
        {
            if (isKinematic || m_Sleeping) return;
            if (useGravity) velocity += Physics.gravity * step;
            angularVelocity = Vector3.ClampMagnitude(angularVelocity * Math.Max(0f, 1f - AngularDrag * step), MaxAngularVelocity);
            Transform t = transform;
            t.position += velocity * step;
            float turn = angularVelocity.magnitude * step * Mathf.Rad2Deg;
            if (turn > 0f) t.rotation = Quaternion.AngleAxis(turn, angularVelocity) * t.rotation;
        }
    }
}
