// Stand-in for the Unity engine's physics: colliders, rigidbodies, raycasts and layers.
// Rigidbodies move by their velocity under gravity and come to rest on the top of non-trigger
// colliders below them; Physics.Raycast tests non-trigger colliders on the mask's layers (boxes,
// spheres, capsules by their box, mesh colliders by the renderer's mesh box).
// LayerMask.NameToLayer knows "Default" and "Other".
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        Ignore
    }

    public struct LayerMask
    {
        public int value;

        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static int NameToLayer(string layerName)
        {
            // Only these two names resolve here and any other name gives -1; Unity reads the
            // project's layer list instead, where layer 1 is TransparentFX.
            switch (layerName)
            {
                case "Default": return 0;
                case "Other": return 1;
                default: return -1;
            }
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        public bool isTrigger { get; set; }
        public bool enabled { get; set; } = true;

        /// <summary>Distance along the ray to the first hit, or false.</summary>
        internal abstract bool Intersect(Vector3 origin, Vector3 direction, out float distance);

        /// <summary>Slab test against a box in this object's own space.</summary>
        protected bool IntersectLocalBox(Vector3 center, Vector3 size, Vector3 origin, Vector3 direction, out float distance)
        {
            Vector3 o = transform.InverseTransformPoint(origin);
            Vector3 d = transform.InverseTransformPoint(origin + direction) - o;
            Vector3 lo = center - size * 0.5f, hi = center + size * 0.5f;
            float near = 0f, far = float.MaxValue;
            distance = 0f;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, los = { lo.x, lo.y, lo.z }, his = { hi.x, hi.y, hi.z };
            for (int i = 0; i < 3; i++)
            {
                if (System.Math.Abs(ds[i]) < 1e-8f)
                {
                    if (os[i] < los[i] || os[i] > his[i])
                    {
                        return false;
                    }

                    continue;
                }

                float t1 = (los[i] - os[i]) / ds[i], t2 = (his[i] - os[i]) / ds[i];
                near = Mathf.Max(near, Mathf.Min(t1, t2));
                far = Mathf.Min(far, Mathf.Max(t1, t2));
                if (near > far)
                {
                    return false;
                }
            }

            // An origin inside the box leaves near at 0, so the box is hit at distance 0, unlike
            // Unity, whose raycasts do not detect a collider they start inside; the sphere test
            // likewise reports its exit point from inside.
            distance = near;
            return true;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Intersect(Vector3 origin, Vector3 direction, out float distance) => IntersectLocalBox(center, size, origin, direction, out distance);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool Intersect(Vector3 origin, Vector3 direction, out float distance)
        {
            Vector3 scale = transform.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            Vector3 toCenter = transform.TransformPoint(center) - origin;
            float along = Vector3.Dot(toCenter, direction);
            float missSquared = toCenter.sqrMagnitude - along * along;
            distance = 0f;
            if (missSquared > r * r)
            {
                return false;
            }

            float half = Mathf.Sqrt(r * r - missSquared);
            distance = along - half >= 0f ? along - half : along + half;
            return distance >= 0f;
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        /// <summary>
        /// The capsule is tested as its bounding box, always upright along local y, so hits near
        /// its rounded ends differ from Unity's exact capsule test.
        /// </summary>
        internal override bool Intersect(Vector3 origin, Vector3 direction, out float distance) => IntersectLocalBox(center, new Vector3(radius * 2f, height, radius * 2f), origin, direction, out distance);
    }

    public sealed class MeshCollider : Collider
    {
        public bool convex { get; set; }

        internal override bool Intersect(Vector3 origin, Vector3 direction, out float distance)
        {
            Renderer renderer = GetComponent<Renderer>();
            distance = 0f;
            // The ray meets the renderer's local bounds rather than the mesh's triangles, so it
            // hits anywhere in that box, and with no Renderer it never hits; Unity tests the
            // collider's sharedMesh.
            return renderer != null && IntersectLocalBox(renderer.localBounds.center, renderer.localBounds.size, origin, direction, out distance);
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }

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
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, null);
        }

        internal static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, Transform ignore)
        {
            hit = new RaycastHit { distance = float.MaxValue };
            direction = direction.normalized;
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (collider.isTrigger || !collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0)
                {
                    continue;
                }

                if (ignore != null && collider.transform.root == ignore.root)
                {
                    continue;
                }

                if (collider.Intersect(origin, direction, out float distance) && distance <= maxDistance && distance < hit.distance)
                {
                    hit = new RaycastHit { point = origin + direction * distance, distance = distance, collider = collider };
                }
            }

            return hit.collider != null;
        }

        /// <summary>Moves every free rigidbody by its velocity; a fall stops on the surface below.</summary>
        internal static void Simulate(float dt)
        {
            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>().Where(b => !b.isKinematic))
            {
                Vector3 velocity = body.velocity;
                if (body.useGravity)
                {
                    velocity += gravity * dt;
                }

                Vector3 start = body.position;
                Vector3 next = start + velocity * dt;
                if (velocity.y <= 0f)
                {
                    const float skin = 0.3f;
                    float fall = start.y - next.y + skin;
                    if (Raycast(start + Vector3.up * skin, Vector3.down, out RaycastHit hit, fall, ~0, body.transform))
                    {
                        next.y = hit.point.y;
                        velocity.y = 0f;
                    }
                }

                body.velocity = velocity;
                body.position = next;
            }
        }
    }
}
