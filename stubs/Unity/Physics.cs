// Stand-in for UnityEngine's physics queries and the shapes they see: Collider (box, sphere, capsule, mesh as its
// bounds box), Rigidbody, Renderer/MeshFilter/Mesh bounds, Bounds, Ray, RaycastHit, LayerMask, and trigger overlaps
// for the frame loop. Plain geometry over the live colliders; no dynamics.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>An axis-aligned box.</summary>
    public struct Bounds
    {
        /// <summary>Makes a box from its centre and full size.</summary>
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        /// <summary>Centre.</summary>
        public Vector3 center { get; set; }

        /// <summary>Half the size.</summary>
        public Vector3 extents { get; set; }

        /// <summary>Full size.</summary>
        public Vector3 size => extents * 2f;

        /// <summary>Smallest corner.</summary>
        public Vector3 min => center - extents;

        /// <summary>Largest corner.</summary>
        public Vector3 max => center + extents;

        /// <summary>The world box around this local box carried through <paramref name="t"/>.</summary>
        internal Bounds Through(Transform t)
        {
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 p = t.TransformPoint(center + Vector3.Scale(extents,
                    new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f)));
                lo = new Vector3(Math.Min(lo.x, p.x), Math.Min(lo.y, p.y), Math.Min(lo.z, p.z));
                hi = new Vector3(Math.Max(hi.x, p.x), Math.Max(hi.y, p.y), Math.Max(hi.z, p.z));
            }
            return new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    /// <summary>Mesh data; only its bounds exist here (the game's models can't be had).</summary>
    public class Mesh : Object
    {
        /// <summary>Makes an empty mesh.</summary>
        public Mesh() { }

        /// <summary>Wraps the mesh at <paramref name="pointer"/>.</summary>
        public Mesh(IntPtr pointer) : base(pointer) { }

        /// <summary>Local box around the mesh.</summary>
        public Bounds bounds { get; set; }
    }

    /// <summary>Holds the mesh a GameObject shows.</summary>
    public class MeshFilter : Component
    {
        /// <summary>Makes a mesh filter.</summary>
        public MeshFilter() { }

        /// <summary>Wraps the filter at <paramref name="pointer"/>.</summary>
        public MeshFilter(IntPtr pointer) : base(pointer) { }

        /// <summary>The mesh.</summary>
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Draws a GameObject; here only its box matters.</summary>
    public class Renderer : Component
    {
        /// <summary>Makes a renderer.</summary>
        public Renderer() { }

        /// <summary>Wraps the renderer at <paramref name="pointer"/>.</summary>
        public Renderer(IntPtr pointer) : base(pointer) { }

        /// <summary>Whether it draws.</summary>
        public bool enabled { get; set; } = true;

        /// <summary>Box around what it draws, in its Transform's space.</summary>
        public Bounds localBounds { get; set; }

        /// <summary>World axis-aligned box around what it draws.</summary>
        public Bounds bounds => localBounds.Through(transform);
    }

    /// <summary>Draws a skinned (boned) mesh.</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        /// <summary>Makes a skinned renderer.</summary>
        public SkinnedMeshRenderer() { }

        /// <summary>Wraps the renderer at <paramref name="pointer"/>.</summary>
        public SkinnedMeshRenderer(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>A physics body; nothing moves it here, the flag is kept.</summary>
    public class Rigidbody : Component
    {
        /// <summary>Makes a body.</summary>
        public Rigidbody() { }

        /// <summary>Wraps the body at <paramref name="pointer"/>.</summary>
        public Rigidbody(IntPtr pointer) : base(pointer) { }

        /// <summary>Moved by script rather than by forces.</summary>
        public bool isKinematic { get; set; }
    }

    /// <summary>A shape physics queries and triggers see. Each shape is a core (point, segment or box) grown by a radius.</summary>
    public abstract class Collider : Component
    {
        /// <summary>Makes a collider.</summary>
        protected Collider() { }

        /// <summary>Wraps the collider at <paramref name="pointer"/>.</summary>
        protected Collider(IntPtr pointer) : base(pointer) { }

        /// <summary>Whether physics sees it.</summary>
        public bool enabled { get; set; } = true;

        /// <summary>A trigger reports overlaps (OnTriggerEnter) instead of blocking.</summary>
        public bool isTrigger { get; set; }

        /// <summary>World axis-aligned box around the shape.</summary>
        public Bounds bounds
        {
            get
            {
                float r = Radius;
                Bounds core = CoreBounds;
                return new Bounds(core.center, core.size + new Vector3(2f * r, 2f * r, 2f * r));
            }
        }

        /// <summary>The point of the shape nearest to <paramref name="position"/> (the position itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 core = CoreClosest(position);
            Vector3 away = position - core;
            float r = Radius;
            return away.sqrMagnitude <= r * r ? position : core + away.normalized * r;
        }

        /// <summary>The point of <see cref="bounds"/> nearest to <paramref name="position"/>.</summary>
        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            Bounds b = bounds;
            Vector3 lo = b.min, hi = b.max;
            return new Vector3(Mathf.Clamp(position.x, lo.x, hi.x), Mathf.Clamp(position.y, lo.y, hi.y), Mathf.Clamp(position.z, lo.z, hi.z));
        }

        /// <summary>How far a point is from the shape (0 inside).</summary>
        internal float Distance(Vector3 p) => Math.Max(0f, (p - CoreClosest(p)).magnitude - Radius);

        /// <summary>Radius grown around the core, in world units.</summary>
        internal abstract float Radius { get; }

        /// <summary>The point of the core nearest to <paramref name="p"/>, in world space.</summary>
        internal abstract Vector3 CoreClosest(Vector3 p);

        /// <summary>World box around the core.</summary>
        internal abstract Bounds CoreBounds { get; }

        /// <summary>Largest absolute world scale component.</summary>
        internal float MaxScale
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        /// <summary>True when the two shapes touch or overlap (alternating projections between the convex cores).</summary>
        internal static bool Overlap(Collider a, Collider b)
        {
            Vector3 x = a.CoreClosest(b.CoreBounds.center), y = x;
            for (int i = 0; i < 32; i++)
            {
                y = b.CoreClosest(x);
                x = a.CoreClosest(y);
            }
            return (x - y).magnitude <= a.Radius + b.Radius + 1E-04f;
        }

        /// <summary>The nearest Rigidbody on it or above it.</summary>
        internal Rigidbody AttachedBody => GetComponentInParent<Rigidbody>();
    }

    /// <summary>A box collider.</summary>
    public class BoxCollider : Collider
    {
        /// <summary>Makes a unit box.</summary>
        public BoxCollider() { }

        /// <summary>Wraps the collider at <paramref name="pointer"/>.</summary>
        public BoxCollider(IntPtr pointer) : base(pointer) { }

        /// <summary>Centre in its Transform's space.</summary>
        public Vector3 center { get; set; }

        /// <summary>Full size in its Transform's space.</summary>
        public Vector3 size { get; set; } = Vector3.one;

        internal override float Radius => 0f;

        internal override Vector3 CoreClosest(Vector3 p) => BoxClosest(transform, new Bounds(center, size), p);

        internal override Bounds CoreBounds => new Bounds(center, size).Through(transform);

        /// <summary>The point of a local box carried through <paramref name="t"/> nearest to world point <paramref name="p"/>.</summary>
        internal static Vector3 BoxClosest(Transform t, Bounds box, Vector3 p)
        {
            // Measured along the box's world axes, so scale is taken in world units.
            Vector3 half = Vector3.Scale(box.extents, Abs(t.lossyScale));
            Quaternion r = t.rotation;
            Vector3 c = t.TransformPoint(box.center);
            Vector3 local = Quaternion.Inverse(r) * (p - c);
            local = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return c + r * local;
        }

        static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    /// <summary>A sphere collider.</summary>
    public class SphereCollider : Collider
    {
        /// <summary>Makes a sphere of radius 0.5.</summary>
        public SphereCollider() { }

        /// <summary>Wraps the collider at <paramref name="pointer"/>.</summary>
        public SphereCollider(IntPtr pointer) : base(pointer) { }

        /// <summary>Centre in its Transform's space.</summary>
        public Vector3 center { get; set; }

        /// <summary>Radius in its Transform's space.</summary>
        public float radius { get; set; } = 0.5f;

        internal override float Radius => radius * MaxScale;

        internal override Vector3 CoreClosest(Vector3 p) => transform.TransformPoint(center);

        internal override Bounds CoreBounds => new Bounds(transform.TransformPoint(center), Vector3.zero);
    }

    /// <summary>A capsule collider: a segment along one local axis grown by a radius.</summary>
    public class CapsuleCollider : Collider
    {
        /// <summary>Makes an upright capsule 2 tall, radius 0.5.</summary>
        public CapsuleCollider() { }

        /// <summary>Wraps the collider at <paramref name="pointer"/>.</summary>
        public CapsuleCollider(IntPtr pointer) : base(pointer) { }

        /// <summary>Centre in its Transform's space.</summary>
        public Vector3 center { get; set; }

        /// <summary>Radius in its Transform's space.</summary>
        public float radius { get; set; } = 0.5f;

        /// <summary>Full height, end cap to end cap, in its Transform's space.</summary>
        public float height { get; set; } = 2f;

        /// <summary>Axis of the capsule: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;

        Vector3 Axis => direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;

        internal override float Radius
        {
            get
            {
                // The radius scales with the larger of the two other axes, as Unity does.
                Vector3 s = transform.lossyScale;
                float a = direction == 0 ? Math.Max(Math.Abs(s.y), Math.Abs(s.z)) : direction == 2 ? Math.Max(Math.Abs(s.x), Math.Abs(s.y)) : Math.Max(Math.Abs(s.x), Math.Abs(s.z));
                return radius * a;
            }
        }

        void Ends(out Vector3 a, out Vector3 b)
        {
            Vector3 c = transform.TransformPoint(center);
            Vector3 along = transform.TransformPoint(center + Axis) - c;
            float scale = along.magnitude;
            float half = Math.Max(0f, height * 0.5f * scale - Radius);
            Vector3 dir = scale > 0f ? along / scale : Vector3.zero;
            a = c - dir * half;
            b = c + dir * half;
        }

        internal override Vector3 CoreClosest(Vector3 p)
        {
            Ends(out Vector3 a, out Vector3 b);
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            float t = len2 > 0f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2) : 0f;
            return a + ab * t;
        }

        internal override Bounds CoreBounds
        {
            get
            {
                Ends(out Vector3 a, out Vector3 b);
                return new Bounds((a + b) * 0.5f, new Vector3(Math.Abs(b.x - a.x), Math.Abs(b.y - a.y), Math.Abs(b.z - a.z)));
            }
        }
    }

    /// <summary>A mesh collider; here its mesh's bounds box stands for the mesh.</summary>
    public class MeshCollider : Collider
    {
        /// <summary>Makes a mesh collider.</summary>
        public MeshCollider() { }

        /// <summary>Wraps the collider at <paramref name="pointer"/>.</summary>
        public MeshCollider(IntPtr pointer) : base(pointer) { }

        /// <summary>Whether the mesh is used as its convex hull.</summary>
        public bool convex { get; set; }

        /// <summary>The mesh.</summary>
        public Mesh sharedMesh { get; set; }

        Bounds Box => sharedMesh != null ? sharedMesh.bounds : default;

        internal override float Radius => 0f;

        internal override Vector3 CoreClosest(Vector3 p) => BoxCollider.BoxClosest(transform, Box, p);

        internal override Bounds CoreBounds => Box.Through(transform);
    }

    /// <summary>Whether queries see triggers.</summary>
    public enum QueryTriggerInteraction
    {
        /// <summary>As the project setting says (here: triggers are seen).</summary>
        UseGlobal,
        /// <summary>Triggers are not seen.</summary>
        Ignore,
        /// <summary>Triggers are seen.</summary>
        Collide,
    }

    /// <summary>A half-line.</summary>
    public struct Ray
    {
        /// <summary>Makes a ray; the direction is normalised.</summary>
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        /// <summary>Start.</summary>
        public Vector3 origin { get; set; }

        /// <summary>Unit direction.</summary>
        public Vector3 direction { get; set; }
    }

    /// <summary>Where a ray met a collider.</summary>
    public struct RaycastHit
    {
        /// <summary>Where the ray met the surface.</summary>
        public Vector3 m_Point;

        /// <summary>Distance along the ray.</summary>
        public float m_Distance;

        /// <summary>Instance id of the collider.</summary>
        public int m_Collider;

        /// <summary>The collider hit.</summary>
        public Collider collider => Object.FindByInstanceId(m_Collider) as Collider;

        /// <summary>Distance along the ray.</summary>
        public float distance => m_Distance;

        /// <summary>Where the ray met the surface.</summary>
        public Vector3 point => m_Point;

        /// <summary>The Transform of the collider hit.</summary>
        public Transform transform => collider?.transform;
    }

    /// <summary>Layer helpers.</summary>
    public struct LayerMask
    {
        // Unity's built-in layers, then the ones the game stand-in names.
        static readonly List<string> s_names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        /// <summary>The layer index of a layer name, -1 if there is no such layer.</summary>
        public static int NameToLayer(string layerName) => s_names.IndexOf(layerName);

        /// <summary>Stand-in only: names layer <paramref name="layer"/> (the game's own layers, e.g. "Player").</summary>
        public static void NameLayer(int layer, string layerName)
        {
            while (s_names.Count <= layer) s_names.Add(null);
            s_names[layer] = layerName;
        }
    }

    /// <summary>Physics queries over the live colliders.</summary>
    public static class Physics
    {
        static readonly HashSet<(Collider trigger, Collider other)> s_touching = new HashSet<(Collider, Collider)>();

        static IEnumerable<Collider> Live()
            => Object.Live().OfType<Collider>().Where(c => c.IsAlive && c.enabled && c.InActiveScene);

        /// <summary>Hits of a ray against every collider on the layers of <paramref name="layerMask"/>, up to the
        /// buffer's length, in no set order. A ray that starts inside a collider does not hit it.</summary>
        public static int RaycastNonAlloc(Ray ray, Il2CppStructArray<RaycastHit> results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (var c in Live())
            {
                if (count >= results.Length) break;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (March(c, ray, maxDistance, out float distance))
                    results[count++] = new RaycastHit { m_Point = ray.origin + ray.direction * distance, m_Distance = distance, m_Collider = c.GetInstanceID() };
            }
            return count;
        }

        // Sphere tracing: each step goes as far as the shape's distance, which can't overshoot a convex shape.
        static bool March(Collider c, Ray ray, float maxDistance, out float distance)
        {
            distance = 0f;
            if (c.Distance(ray.origin) <= 0f) return false;
            for (int i = 0; i < 128 && distance <= maxDistance; i++)
            {
                float d = c.Distance(ray.origin + ray.direction * distance);
                if (d < 1E-04f) return true;
                distance += d;
            }
            return false;
        }

        /// <summary>Calls OnTriggerEnter(other) on the MonoBehaviours of a trigger's GameObject for each collider
        /// it starts to overlap (colliders of one GameObject or one Rigidbody don't meet). Run by the frame loop.</summary>
        internal static void StepTriggers()
        {
            var colliders = Live().ToArray();
            var now = new HashSet<(Collider, Collider)>();
            foreach (var trigger in colliders.Where(c => c.isTrigger))
                foreach (var other in colliders)
                {
                    if (other == trigger || other.gameObject == trigger.gameObject) continue;
                    Rigidbody body = trigger.AttachedBody;
                    if (body != null && body == other.AttachedBody) continue;
                    if (Collider.Overlap(trigger, other)) now.Add((trigger, other));
                }
            foreach (var pair in now)
                if (!s_touching.Contains(pair) && pair.Item1.IsAlive && pair.Item2.IsAlive)
                    foreach (var mb in pair.Item1.gameObject.GetComponents<MonoBehaviour>())
                        EngineLoop.Send(mb, "OnTriggerEnter", pair.Item2);
            s_touching.Clear();
            s_touching.UnionWith(now);
        }
    }
}
