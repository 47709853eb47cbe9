// Stand-in for Unity's physics (UnityEngine): box colliders that the host places, ray and sphere
// queries against their axis-aligned boxes, and rigidbodies whose velocity the forces change.
// Nothing moves on its own: there is no motion integration.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>The world box, turned with nothing: only position and scale count.</summary>
        internal void Bounds(out Vector3 min, out Vector3 max)
        {
            Vector3 c = transform.TransformPoint(center), s = Vector3.Scale(size, transform.lossyScale) * 0.5f;
            s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            min = c - s;
            max = c + s;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        private static IEnumerable<BoxCollider> Boxes(QueryTriggerInteraction q)
        {
            return Object.Live<BoxCollider>().Where(c => c.enabled && c.gameObject.activeInHierarchy && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));
        }

        private static float At(Vector3 v, int i) { return i == 0 ? v.x : i == 1 ? v.y : v.z; }

        /// <summary>The nearest box hit within maxDistance; a ray that starts inside a box misses it.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default;
            Vector3 d = direction.normalized;
            bool found = false;
            foreach (var box in Boxes(q))
            {
                box.Bounds(out var min, out var max);
                float near = 0f, far = maxDistance;
                for (int i = 0; i < 3 && near <= far; i++)
                {
                    float o = At(origin, i), di = At(d, i);
                    if (Mathf.Abs(di) < 1e-8f) { if (o < At(min, i) || o > At(max, i)) far = -1f; continue; }
                    float a = (At(min, i) - o) / di, b = (At(max, i) - o) / di;
                    near = Mathf.Max(near, Mathf.Min(a, b));
                    far = Mathf.Min(far, Mathf.Max(a, b));
                }
                if (near > 0f && near <= far && (!found || near < hit.distance))
                {
                    hit = new RaycastHit { point = origin + d * near, distance = near, collider = box };
                    found = true;
                }
            }
            return found;
        }

        /// <summary>The colliders whose box touches the sphere.</summary>
        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 center, float radius, int layerMask, QueryTriggerInteraction q)
        {
            return new Il2CppReferenceArray<Collider>(Boxes(q).Where(box =>
            {
                box.Bounds(out var min, out var max);
                var closest = new Vector3(Mathf.Clamp(center.x, min.x, max.x), Mathf.Clamp(center.y, min.y, max.y), Mathf.Clamp(center.z, min.z, max.z));
                return Vector3.Distance(closest, center) <= radius;
            }).Cast<Collider>());
        }
    }

    public sealed class Rigidbody : Component
    {
        public float mass = 1f;
        public Vector3 velocity;
        public bool isKinematic, useGravity = true;

        public void AddForce(Vector3 f, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: velocity += f * (Time.fixedDeltaTime / mass); break;
                case ForceMode.Acceleration: velocity += f * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: velocity += f / mass; break;
                default: velocity += f; break;
            }
        }

        /// <summary>
        /// Pushes away from the explosion, lowered by upwardsModifier, with a force that falls
        /// off linearly to 0 at the radius.
        /// </summary>
        public void AddExplosionForce(float force, Vector3 at, float radius, float upwardsModifier, ForceMode mode)
        {
            Vector3 pos = transform.position;
            float dist = Vector3.Distance(pos, at);
            if (radius > 0f && dist >= radius) return;
            float k = radius > 0f ? 1f - dist / radius : 1f;
            AddForce((pos - (at - Vector3.up * upwardsModifier)).normalized * (force * k), mode);
        }

        // Asleep while nearly still: half the squared speed under 0.005.
        public bool IsSleeping() { return velocity.sqrMagnitude < 0.01f; }
        public void WakeUp() { }
    }
}
