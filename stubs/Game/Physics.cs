// Stand-in for Unity's physics (UnityEngine): box colliders that the host places, ray and sphere
// queries against their axis-aligned boxes, and rigidbodies that the forces and gravity move in
// each physics step, stopped by other boxes.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum ForceMode { Acceleration, Impulse, VelocityChange }
    public enum QueryTriggerInteraction { Ignore }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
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

        /// <summary>The solid boxes: the mod's queries all ignore triggers.</summary>
        private static IEnumerable<BoxCollider> Boxes()
        {
            return Object.Live<BoxCollider>().Where(c => c.enabled && c.gameObject.activeInHierarchy && !c.isTrigger);
        }

        private static float At(Vector3 v, int i) { return i == 0 ? v.x : i == 1 ? v.y : v.z; }

        /// <summary>The nearest box hit within maxDistance; a ray that starts inside a box misses it.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default;
            Vector3 d = direction.normalized;
            bool found = false;
            foreach (var box in Boxes())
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
                    hit = new RaycastHit { point = origin + d * near, distance = near };
                    found = true;
                }
            }
            return found;
        }

        /// <summary>The colliders whose box touches the sphere.</summary>
        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 center, float radius, int layerMask, QueryTriggerInteraction q)
        {
            return new Il2CppReferenceArray<Collider>(Boxes().Where(box =>
            {
                box.Bounds(out var min, out var max);
                var closest = new Vector3(Mathf.Clamp(center.x, min.x, max.x), Mathf.Clamp(center.y, min.y, max.y), Mathf.Clamp(center.z, min.z, max.z));
                return Vector3.Distance(closest, center) <= radius;
            }).Cast<Collider>());
        }

        private static bool Overlap(BoxCollider a, BoxCollider b)
        {
            a.Bounds(out var amin, out var amax);
            b.Bounds(out var bmin, out var bmax);
            return amin.x < bmax.x && bmin.x < amax.x && amin.y < bmax.y && bmin.y < amax.y && amin.z < bmax.z && bmin.z < amax.z;
        }

        /// <summary>
        /// One physics step: the forces added since the last step change the velocity, gravity
        /// pulls the bodies that use it, and each body moves axis by axis. A move that would make
        /// its box overlap another solid box is undone and stops that axis, so a prop rests on the
        /// floor, where friction slows its sliding.
        /// </summary>
        public static void Simulate(float step)
        {
            var solid = Boxes().ToList();
            foreach (var rb in Object.Live<Rigidbody>().Where(r => r.gameObject.activeInHierarchy).ToList())
            {
                // A body that forces pushed in this step stays awake.
                bool pushed = rb.pushed.sqrMagnitude > 0f;
                rb.velocity += rb.pushed;
                rb.pushed = Vector3.zero;
                if (rb.isKinematic) continue;
                if (rb.useGravity) rb.velocity += gravity * step;
                var own = solid.Where(b => b.attachedRigidbody == rb).ToList();
                var others = solid.Except(own).ToList();
                bool grounded = false;
                for (int i = 0; i < 3; i++)
                {
                    var move = new Vector3(i == 0 ? rb.velocity.x : 0f, i == 1 ? rb.velocity.y : 0f, i == 2 ? rb.velocity.z : 0f) * step;
                    rb.transform.position += move;
                    if (!own.Any(b => others.Any(o => Overlap(b, o)))) continue;
                    rb.transform.position -= move;
                    grounded |= i == 1 && move.y < 0f;
                    rb.velocity = new Vector3(i == 0 ? 0f : rb.velocity.x, i == 1 ? 0f : rb.velocity.y, i == 2 ? 0f : rb.velocity.z);
                }
                // Unity's default material: dynamic friction 0.6.
                var slide = new Vector3(rb.velocity.x, 0f, rb.velocity.z);
                if (grounded && slide.sqrMagnitude > 0f)
                    rb.velocity -= slide * Mathf.Min(1f, 0.6f * gravity.magnitude * step / slide.magnitude);
                rb.asleep = !pushed && rb.velocity.sqrMagnitude < 0.01f;
            }
        }
    }

    public sealed class Rigidbody : Component
    {
        public float mass = 1f;
        public Vector3 velocity;
        public bool isKinematic, useGravity = true;
        // The velocity change that the forces added since the last step give in the next one.
        internal Vector3 pushed;
        internal bool asleep;

        public void AddForce(Vector3 f, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Acceleration: pushed += f * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: pushed += f / mass; break;
                default: pushed += f; break;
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

        /// <summary>
        /// Asleep when the last step found it nearly still (half the squared speed under 0.005)
        /// and no force pushed it.
        /// </summary>
        public bool IsSleeping() { return asleep; }
        public void WakeUp() { asleep = false; }
    }
}
