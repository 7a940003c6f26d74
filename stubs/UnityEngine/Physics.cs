// Stand-in for Unity's physics queries (UnityEngine.PhysicsModule): rigidbodies hold their state,
// sphere colliders answer a sphere cast, ignored collider pairs are kept. No simulation step.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // The Rigidbody on this object or the nearest parent.
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody body = t.gameObject.GetComponent<Rigidbody>();
                    if (body != null)
                    {
                        return body;
                    }
                }
                return null;
            }
        }

        // Where a sphere moving from origin along the unit direction first touches this collider.
        internal abstract bool Sweep(Vector3 origin, float radius, Vector3 direction, out float distance, out Vector3 point);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool Sweep(Vector3 origin, float radius, Vector3 direction, out float distance, out Vector3 point)
        {
            Vector3 worldCenter = transform.TransformPoint(center);
            // The radius scales only with the transform's x axis; Unity scales a sphere collider's
            // radius by the largest absolute axis of the lossy scale.
            float worldRadius = (transform.TransformPoint(center + new Vector3(this.radius, 0f, 0f)) - worldCenter).magnitude;
            Vector3 fromCenter = origin - worldCenter;
            float along = Vector3.Dot(fromCenter, direction);
            float reach = radius + worldRadius;
            float discriminant = along * along - (Vector3.Dot(fromCenter, fromCenter) - reach * reach);
            distance = discriminant < 0f ? -1f : -along - MathF.Sqrt(discriminant);
            point = worldCenter + (origin + direction * distance - worldCenter).normalized * worldRadius;
            // A sphere that starts inside the collider does not hit it, as in Unity.
            return distance >= 0f;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider == null ? null : collider.attachedRigidbody;
    }

    public static class Physics
    {
        // Every layer but Ignore Raycast (layer 2).
        public const int DefaultRaycastLayers = ~(1 << 2);

        private static readonly HashSet<(Collider, Collider)> _ignored = new HashSet<(Collider, Collider)>();

        // The nearest enabled collider on the mask's layers that the swept sphere meets within maxDistance.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
                                      float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            direction = direction.normalized;
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (!collider.enabled ||
                    (layerMask & (1 << collider.gameObject.layer)) == 0 ||
                    (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                if (collider.Sweep(origin, radius, direction, out float distance, out Vector3 point) &&
                    distance <= maxDistance &&
                    (hitInfo.collider == null || distance < hitInfo.distance))
                {
                    hitInfo = new RaycastHit { point = point, distance = distance, collider = collider };
                }
            }
            return hitInfo.collider != null;
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore)
            {
                _ignored.Add((collider1, collider2));
                _ignored.Add((collider2, collider1));
            }
            else
            {
                _ignored.Remove((collider1, collider2));
                _ignored.Remove((collider2, collider1));
            }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => _ignored.Contains((collider1, collider2));
    }
}
