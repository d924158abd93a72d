// Stand-in for Unity's physics: colliders are world boxes (a capsule by its box), raycasts and sphere
// overlaps test them by layer mask and trigger setting (hits in no particular order), a layer-name table
// stands behind LayerMask, and rigidbodies integrate velocity, forces and gravity and rest on the
// level geometry (Default-layer colliders without a rigidbody) below them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public struct LayerMask
    {
        public int value;
        static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Player", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "Enemy", "Ragdoll", "Triggers", "StaticGrabObject",
        };
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static int GetMask(params string[] layers) =>
            layers.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.one);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public Bounds bounds
        {
            get
            {
                var box = LocalBox;
                Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
                for (int i = 0; i < 8; i++)
                {
                    var e = box.extents;
                    var c = transform.TransformPoint(box.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                    lo = new Vector3(Math.Min(lo.x, c.x), Math.Min(lo.y, c.y), Math.Min(lo.z, c.z));
                    hi = new Vector3(Math.Max(hi.x, c.x), Math.Max(hi.y, c.y), Math.Max(hi.z, c.z));
                }
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal override Bounds LocalBox
        {
            get
            {
                // The capsule is tested as its bounding box, so its rounded ends count as square
                // corners, whereas Unity tests the true capsule shape.
                float d = radius * 2f, l = Math.Max(height, d);
                return new Bounds(center, direction == 0 ? new Vector3(l, d, d) : direction == 1 ? new Vector3(d, l, d) : new Vector3(d, d, l));
            }
        }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f, linearDamping, angularDamping = 0.05f;
        public Vector3 linearVelocity;
        public bool useGravity = true, isKinematic;
        public Vector3 position { get => transform.position; set => transform.position = value; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                // The velocity changes as soon as AddForce is called, whereas Unity applies forces
                // added during a step only at the next physics step.
                case ForceMode.Force: linearVelocity += force / mass * Time.fixedDeltaTime; break;
                case ForceMode.Acceleration: linearVelocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                default: linearVelocity += force; break;
            }
        }
    }

    public static class Physics
    {
        public static bool queriesHitBackfaces;
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// UseGlobal is treated like Collide, so triggers are always hit; Unity decides that case
        /// by Physics.queriesHitTriggers.
        /// </summary>
        static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q) =>
            Engine.components.OfType<Collider>().Where(c => !c.destroyed && c.enabled && c.gameObject.activeInHierarchy &&
                (mask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        /// <summary>Level geometry: Default-layer solid colliders that belong to no rigidbody.</summary>
        internal static IEnumerable<Collider> Static() =>
            Live(LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore).Where(c => !c.attachedRigidbody);

        /// <summary>Top of the highest piece of level geometry under p, no more than maxDrop below it.</summary>
        internal static bool FloorBelow(Vector3 p, float maxDrop, out float top, Collider except = null)
        {
            top = float.MinValue;
            foreach (var c in Static())
            {
                if (c == except) continue;
                var b = c.bounds;
                if (p.x < b.min.x || p.x > b.max.x || p.z < b.min.z || p.z > b.max.z) continue;
                float y = b.max.y;
                if (y <= p.y + 0.05f && p.y - y <= maxDrop && y > top) top = y;
            }
            return top > float.MinValue;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var dir = direction.normalized;
            int n = 0;
            foreach (var c in Live(layerMask, q))
            {
                if (n >= results.Length) break;
                // The ray is tested against the collider's axis-aligned world bounds, which for a
                // rotated collider are larger than the shape Unity tests.
                var b = c.bounds;
                float tmin = float.MinValue, tmax = float.MaxValue;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    float o = i == 0 ? origin.x : i == 1 ? origin.y : origin.z, d = i == 0 ? dir.x : i == 1 ? dir.y : dir.z;
                    float lo = i == 0 ? b.min.x : i == 1 ? b.min.y : b.min.z, hi = i == 0 ? b.max.x : i == 1 ? b.max.y : b.max.z;
                    if (Math.Abs(d) < 1e-8f) { miss = o < lo || o > hi; continue; }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    tmin = Math.Max(tmin, t1);
                    tmax = Math.Min(tmax, t2);
                }
                if (miss || tmax < 0f || tmin > tmax) continue;
                // From inside a box only its back faces are in front of the ray.
                float t = tmin >= 0f ? tmin : queriesHitBackfaces ? tmax : -1f;
                if (t < 0f || t > maxDistance) continue;
                results[n++] = new RaycastHit { point = origin + dir * t, distance = t, collider = c };
            }
            return n;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (var c in Live(layerMask, q))
            {
                if (n >= results.Length) break;
                // As with raycasts, the sphere is tested against axis-aligned world bounds rather
                // than the collider's own shape, unlike Unity.
                var b = c.bounds;
                var closest = new Vector3(Math.Clamp(position.x, b.min.x, b.max.x), Math.Clamp(position.y, b.min.y, b.max.y),
                    Math.Clamp(position.z, b.min.z, b.max.z));
                if ((closest - position).sqrMagnitude <= radius * radius) results[n++] = c;
            }
            return n;
        }

        internal static void Step(float dt)
        {
            // Bodies only come to rest on level geometry below them; they pass through walls and
            // other bodies, and mass, angular damping and rotation play no part, unlike Unity's
            // collision solver.
            foreach (var rb in Engine.All<Rigidbody>())
            {
                if (rb.isKinematic || !rb.gameObject.activeInHierarchy) continue;
                var own = rb.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger).ToList();
                float bottom = own.Count > 0 ? rb.position.y - own.Min(c => c.bounds.min.y) : 0f;
                var feet = rb.position - new Vector3(0f, bottom, 0f);
                bool floor = FloorBelow(feet, float.MaxValue, out var top);
                if (rb.useGravity) rb.linearVelocity += gravity * dt;
                rb.linearVelocity *= Math.Max(0f, 1f - rb.linearDamping * dt);
                var next = rb.position + rb.linearVelocity * dt;
                if (floor && next.y - bottom < top)
                {
                    next.y = top + bottom;
                    if (rb.linearVelocity.y <= 0f) rb.linearVelocity = Vector3.zero;
                }
                rb.position = next;
            }
        }
    }
}
