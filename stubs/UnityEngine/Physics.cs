// Stand-in for the Unity engine: colliders, rigidbodies and ray casts against box colliders, and the primitive
// shapes. Written from the plug-ins' calls; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }

    public partial struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public partial struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public partial class Collider : Component
    {
        private bool enabledFlag = true;
        public bool enabled { get => enabledFlag; set => enabledFlag = value; }
        public bool isTrigger { get; set; }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
    }

    public partial class SphereCollider : Collider { }

    public partial class CapsuleCollider : Collider { }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = ~4;

        /// <summary>The nearest hit on an enabled box collider whose layer is in the mask (triggers skipped when asked).</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            float best = maxDistance;
            // Only box colliders are tested, so sphere, capsule and mesh colliders are never hit
            // in this stub, unlike Unity, which casts against every collider type.
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (box.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                if (IntersectBox(ray, box, out float dist, out Vector3 normal) && dist <= best)
                {
                    best = dist;
                    found = true;
                    hitInfo = new RaycastHit { point = ray.GetPoint(dist), normal = normal, distance = dist, collider = box };
                }
            }
            return found;
        }

        private static bool IntersectBox(Ray ray, BoxCollider box, out float distance, out Vector3 normal)
        {
            Transform t = box.transform;
            Vector3 scale = t.lossyScale;
            Vector3 half = Vector3.Scale(box.size, new Vector3(Math.Abs(scale.x), Math.Abs(scale.y), Math.Abs(scale.z))) * 0.5f;
            Quaternion inv = Quaternion.Inverse(t.rotation);
            Vector3 o = inv * (ray.origin - t.TransformPoint(box.center));
            Vector3 d = inv * ray.direction;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int axisHit = 1;
            float sign = 1f;
            distance = 0f;
            normal = Vector3.up;
            for (int a = 0; a < 3; a++)
            {
                if (Math.Abs(d[a]) < 1e-8f)
                {
                    if (o[a] < -half[a] || o[a] > half[a]) return false;
                    continue;
                }
                float t1 = (-half[a] - o[a]) / d[a];
                float t2 = (half[a] - o[a]) / d[a];
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > tMin) { tMin = near; axisHit = a; sign = d[a] > 0 ? -1f : 1f; }
                if (far < tMax) tMax = far;
                if (tMin > tMax) return false;
            }
            if (tMax < 0f) return false;
            // A ray that starts inside the box gets a hit at distance zero here, unlike Unity,
            // whose ray casts do not detect a collider that contains the ray's origin.
            distance = tMin >= 0f ? tMin : 0f;
            Vector3 n = Vector3.zero;
            n[axisHit] = sign;
            normal = t.rotation * n;
            return true;
        }
    }

    /// <summary>The primitive shapes: a small mesh with real vertices, a renderer and a collider.</summary>
    internal static class Primitives
    {
        public static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = new Mesh { name = type.ToString() };
            var verts = new List<Vector3>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    Ring(verts, 0f, 0.5f, 8);
                    verts.Add(new Vector3(0f, 0.5f, 0f));
                    verts.Add(new Vector3(0f, -0.5f, 0f));
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    Ring(verts, type == PrimitiveType.Cylinder ? 1f : 0.5f, 0.5f, 8);
                    Ring(verts, type == PrimitiveType.Cylinder ? -1f : -0.5f, 0.5f, 8);
                    verts.Add(new Vector3(0f, 1f, 0f));
                    verts.Add(new Vector3(0f, -1f, 0f));
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad:
                    float h = type == PrimitiveType.Plane ? 5f : 0.5f;
                    for (int i = 0; i < 4; i++) verts.Add(new Vector3((i & 1) == 0 ? -h : h, 0f, (i & 2) == 0 ? -h : h));
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
                default:
                    for (int i = 0; i < 8; i++) verts.Add(new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f));
                    go.AddComponent<BoxCollider>();
                    break;
            }
            mesh.vertices = verts.ToArray();
            var tris = new List<int>();
            // Triangles are a fan from vertex 0 over all vertices, so each mesh has only a few
            // points and no real surface, unlike Unity's primitives, which are full closed meshes
            // with normals and UVs.
            for (int i = 2; i < verts.Count; i++) { tris.Add(0); tris.Add(i - 1); tris.Add(i); }
            mesh.triangles = tris.ToArray();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            return go;
        }

        private static void Ring(List<Vector3> verts, float y, float r, int n)
        {
            for (int i = 0; i < n; i++)
            {
                double a = i * Math.PI * 2.0 / n;
                verts.Add(new Vector3((float)Math.Cos(a) * r, y, (float)Math.Sin(a) * r));
            }
        }
    }
}
