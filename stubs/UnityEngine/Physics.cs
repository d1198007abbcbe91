// Stand-in for the Unity engine: colliders, rigid bodies, joints and collisions as plain data (no simulation; raycasts test collider bounds).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    [Flags]
    public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16 }

    public partial class Physics
    {
        public static bool reuseCollisionCallbacks { get; set; }
        // cooking data for a mesh collider's mesh: the stand-in has nothing to cook, the mesh is usable as it stands
        public static void BakeMesh(int meshID, bool convex, MeshColliderCookingOptions cookingOptions) { }
        // the live, enabled colliders of a layer in the mask: true when the ray enters the nearest one's bounds within maxDistance
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            float nearest = float.PositiveInfinity;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && Enters(c.bounds, origin, direction.normalized, out float t)) nearest = Math.Min(nearest, t);
            return nearest <= maxDistance;
        }

        // slab test: the distance along the ray (from its origin on) where it enters the box
        static bool Enters(Bounds b, Vector3 o, Vector3 d, out float enter)
        {
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, mins = { b.min.x, b.min.y, b.min.z }, maxs = { b.max.x, b.max.y, b.max.z };
            enter = 0f;
            float exit = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-8f) { if (os[i] < mins[i] || os[i] > maxs[i]) return false; continue; }
                float t1 = (mins[i] - os[i]) / ds[i], t2 = (maxs[i] - os[i]) / ds[i];
                enter = Math.Max(enter, Math.Min(t1, t2));
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            return enter <= exit;
        }
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds => sharedMesh != null ? sharedMesh.Placed(transform) : base.bounds;
        public MeshColliderCookingOptions cookingOptions { get; set; } = MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning | MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;
    }

    public partial class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public partial class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }

    public partial struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
    }

    public partial class Collision
    {
        ContactPoint[] m_contacts = Array.Empty<ContactPoint>();
        public Collision() { }
        public Collision(Collider collider, ContactPoint[] contacts) { this.collider = collider; m_contacts = contacts ?? Array.Empty<ContactPoint>(); }
        public Collider collider { get; }
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
        public int contactCount => m_contacts.Length;
        // a fresh array on each read, as the engine hands it out
        public ContactPoint[] contacts => (ContactPoint[])m_contacts.Clone();
        public int GetContacts(ContactPoint[] contacts)
        {
            int n = Math.Min(contacts.Length, m_contacts.Length);
            Array.Copy(m_contacts, contacts, n);
            return n;
        }
        public int GetContacts(List<ContactPoint> contacts) { contacts.Clear(); contacts.AddRange(m_contacts); return m_contacts.Length; }
    }
}
