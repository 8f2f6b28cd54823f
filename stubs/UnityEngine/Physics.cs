// Stand-in for the Unity engine's physics and navigation (colliders, rigidbodies, queries, NavMesh).
// Not Unity: plain replacements; boxes and spheres answer queries, rigidbodies fall and rest on static
// colliders. See README.md.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1 }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class PhysicsMaterial : Object { }

    public class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;
        public PhysicsMaterial sharedMaterial;

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // A sphere of the given radius (0 for a ray) swept from origin along the unit direction.
        internal virtual bool Cast(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }

        internal virtual Vector3 ClosestPoint(Vector3 p) => p;

        // The point of the collider's top face nearest to p, if it has one.
        internal virtual bool Top(Vector3 p, out Vector3 top)
        {
            top = p;
            return false;
        }

        internal float Scale
        {
            get { Vector3 s = transform.lossyScale; return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        private Vector3 Local(Vector3 world) => transform.InverseTransformPoint(world) - center;
        private Vector3 World(Vector3 local) => transform.TransformPoint(local + center);

        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Vector3 scale = transform.lossyScale;
            Vector3 o = Local(origin);
            Vector3 d = Vector3.Scale(Vector3.Inverse(scale), Quaternion.Inverse(transform.rotation) * direction);
            float tMin = float.MinValue, tMax = float.MaxValue;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                float half = size[i] * 0.5f + radius / Mathf.Abs(scale[i]);
                if (Mathf.Abs(d[i]) < 1e-8f)
                {
                    if (Mathf.Abs(o[i]) > half) return false;
                    continue;
                }
                float t1 = (-half - o[i]) / d[i], t2 = (half - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tMin) { tMin = t1; axis = i; }
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            if (tMax < 0f) return false;
            Vector3 n = Vector3.zero;
            n[axis] = d[axis] > 0f ? -1f : 1f;
            normal = (transform.rotation * Vector3.Scale(Vector3.Inverse(scale), n)).normalized;
            distance = Mathf.Max(0f, tMin);
            return true;
        }

        internal override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 l = Local(p), half = size * 0.5f;
            for (int i = 0; i < 3; i++) l[i] = Mathf.Clamp(l[i], -half[i], half[i]);
            return World(l);
        }

        internal override bool Top(Vector3 p, out Vector3 top)
        {
            Vector3 l = Local(p), half = size * 0.5f;
            l = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), half.y, Mathf.Clamp(l.z, -half.z, half.z));
            top = World(l);
            return (transform.rotation * Vector3.up).y > 0.9f;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        private Vector3 WorldCenter => transform.TransformPoint(center);

        internal override bool Cast(Vector3 origin, Vector3 direction, float castRadius, out float distance, out Vector3 normal)
        {
            Vector3 c = WorldCenter, m = origin - c;
            float r = radius * Scale + castRadius;
            float b = Vector3.Dot(m, direction), cc = m.sqrMagnitude - r * r;
            distance = 0f;
            normal = -direction;
            if (cc <= 0f) return true;
            float disc = b * b - cc;
            if (b > 0f || disc < 0f) return false;
            distance = -b - Mathf.Max(0f, System.MathF.Sqrt(disc));
            normal = (origin + direction * distance - c).normalized;
            return true;
        }

        internal override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 c = WorldCenter, d = p - c;
            float r = radius * Scale;
            return d.magnitude <= r ? p : c + d.normalized * r;
        }

        internal override bool Top(Vector3 p, out Vector3 top)
        {
            top = WorldCenter + Vector3.up * radius * Scale;
            return true;
        }
    }

    // No physics queries for these two: they hold their values.
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point, normal;
    }

    public struct ContactPoint
    {
        public Vector3 point, normal;
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        internal ContactPoint[] contacts;
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int index) => contacts[index];
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public bool isKinematic;
        public bool useGravity = true;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        internal Collider contact;

        public Vector3 position { get => transform.position; set => transform.position = value; }

        /// <summary>
        /// The velocity changes at once here. Unity applies added forces during the next physics
        /// step, so there linearVelocity read right after the call still shows the old value.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            linearVelocity += force / mass * (mode == ForceMode.Force ? StandIn.FixedTime : 1f);
        }

        /// <summary>Pushes away from the explosion, falling off linearly to nothing at the radius;
        /// the upwards modifier lowers the point it pushes from.</summary>
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius,
                                      float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            float d = Vector3.Distance(position, explosionPosition);
            if (explosionRadius > 0f && d > explosionRadius) return;
            float falloff = explosionRadius > 0f ? 1f - d / explosionRadius : 1f;
            Vector3 dir = (position - (explosionPosition - Vector3.up * upwardsModifier)).normalized;
            AddForce(dir * explosionForce * falloff, mode);
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        private static IEnumerable<Collider> Live(QueryTriggerInteraction query) =>
            Resources.FindObjectsOfTypeAll<Collider>().Where(c =>
                c.enabled && c.gameObject.activeInHierarchy && !(c.isTrigger && query == QueryTriggerInteraction.Ignore));

        /// <summary>
        /// layerMask is ignored here and in SphereCastAll, so colliders on every layer are hit,
        /// unlike Unity, which skips layers outside the mask.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
                                              QueryTriggerInteraction queryTriggerInteraction) =>
            Sweep(origin, 0f, direction, maxDistance, queryTriggerInteraction, true);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance,
                                                 int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Sweep(origin, radius, direction, maxDistance, queryTriggerInteraction, false);

        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Live(QueryTriggerInteraction.UseGlobal).Where(c => Vector3.Distance(c.ClosestPoint(position), position) <= radius).ToArray();

        // A ray does not hit a collider it starts in; a sphere cast reports it at distance 0, as Unity's do.
        private static RaycastHit[] Sweep(Vector3 origin, float radius, Vector3 direction, float maxDistance,
                                          QueryTriggerInteraction query, bool ray)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Live(query))
            {
                if (!c.Cast(origin, dir, radius, out float distance, out Vector3 normal) || distance > maxDistance) continue;
                if (distance <= 0f && ray) continue;
                Vector3 point = distance <= 0f ? Vector3.zero : origin + dir * distance - normal * radius;
                hits.Add(new RaycastHit { collider = c, distance = distance, point = point, normal = normal });
            }
            return hits.ToArray();
        }

        /// <summary>One fixed step: gravity, motion, landing on static colliders and the contact
        /// messages to the body's scripts.</summary>
        internal static void Simulate(float dt)
        {
            // Unlike Unity's simulation, angularVelocity is never applied. Bodies only land on
            // static colliders below them and never hit walls or other rigidbodies, and
            // sharedMaterial plays no part in the fixed ground friction.
            foreach (Rigidbody rb in Resources.FindObjectsOfTypeAll<Rigidbody>())
            {
                if (rb.isKinematic || !rb.gameObject.activeInHierarchy) continue;
                if (rb.useGravity) rb.linearVelocity += gravity * dt;
                Vector3 from = rb.position, to = from + rb.linearVelocity * dt;
                float lift = Lowest(rb);
                Collider ground = null;
                Vector3 point = default, normal = default;
                float fall = Mathf.Max(0f, from.y - to.y) + 0.06f;
                foreach (RaycastHit hit in RaycastAll(new Vector3(to.x, from.y - lift + 0.05f, to.z), Vector3.down, fall, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (hit.collider.attachedRigidbody != null || hit.normal.y < 0.5f || rb.linearVelocity.y > 0f) continue;
                    if (ground == null || hit.point.y > point.y) { ground = hit.collider; point = hit.point; normal = hit.normal; }
                }
                if (ground != null)
                {
                    to.y = point.y + lift;
                    float friction = Mathf.Clamp01(1f - 6f * dt);
                    rb.linearVelocity = new Vector3(rb.linearVelocity.x * friction, 0f, rb.linearVelocity.z * friction);
                }
                rb.position = to;

                // OnCollisionExit is never sent when ground becomes null, and only the body's own
                // scripts get messages. Unity sends an exit message when contact ends and also
                // messages the other collider's object.
                string message = ground == null ? null : ground == rb.contact ? "OnCollisionStay" : "OnCollisionEnter";
                rb.contact = ground;
                if (message == null) continue;
                var collision = new Collision { collider = ground, contacts = new[] { new ContactPoint { point = point, normal = normal } } };
                foreach (MonoBehaviour script in rb.gameObject.components.OfType<MonoBehaviour>().ToArray())
                    script.Send(message, collision);
            }
        }

        // How far the body's lowest collider point lies below its position.
        private static float Lowest(Rigidbody rb)
        {
            float lowest = 0f;
            foreach (Collider c in rb.GetComponentsInChildren<Collider>())
                lowest = Mathf.Max(lowest, rb.position.y - c.ClosestPoint(rb.position + Vector3.down * 1000f).y);
            return lowest;
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    /// <summary>The navmesh here is the top of the static (no rigidbody), solid colliders.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>
        /// areaMask is ignored here, while Unity only samples areas in the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = maxDistance;
            bool found = false;
            foreach (Collider c in Resources.FindObjectsOfTypeAll<Collider>())
            {
                if (!c.enabled || c.isTrigger || !c.gameObject.activeInHierarchy || c.attachedRigidbody != null) continue;
                if (!c.Top(sourcePosition, out Vector3 top)) continue;
                float d = Vector3.Distance(top, sourcePosition);
                if (d > best) continue;
                best = d;
                hit.position = top;
                found = true;
            }
            return found;
        }
    }
}
