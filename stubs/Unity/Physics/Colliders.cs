// Stand-in for UnityEngine (Unity 6): the colliders (box, sphere, capsule, mesh) placed by their transform, PhysicsMaterial, Rigidbody as a data holder (nothing is simulated), Joint and Collision.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Collider : Component
    {
        internal static readonly List<Collider> s_All = new List<Collider>();

        private bool m_Enabled = true;
        private int m_CacheStamp = -1;
        private int m_CacheVersion = -1;
        private WorldShape m_Cache;
        internal int m_Version;

        public Collider()
        {
            s_All.Add(this);
            Physics.s_WorldVersion++;
        }

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public bool isTrigger { get; set; }

        public PhysicsMaterial sharedMaterial { get; set; }

        /// <summary>
        /// Getting this returns the shared material itself. Unity's getter differs: if other
        /// colliders also use that material, it gives this collider its own copy.
        /// </summary>
        public PhysicsMaterial material
        {
            get => sharedMaterial;
            set => sharedMaterial = value;
        }

        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>(true) : null;

        internal bool Live => !m_Destroyed && m_Enabled && gameObject != null && gameObject.activeInHierarchy;

        // An empty box at the origin when the collider is off, as Unity gives.
        public Bounds bounds => Live ? Shape.Aabb : default;

        internal WorldShape Shape
        {
            get
            {
                int stamp = transform.Stamp;
                int version = VersionOfData();
                if (m_Cache == null || stamp != m_CacheStamp || version != m_CacheVersion)
                {
                    m_Cache = BuildShape();
                    m_CacheStamp = stamp;
                    m_CacheVersion = version;
                }
                return m_Cache;
            }
        }

        internal void Changed()
        {
            m_Version++;
            Physics.s_Moved.Add(this);
        }

        internal virtual int VersionOfData() => m_Version;

        internal virtual WorldShape BuildShape() => WorldShape.Sphere(transform.position, 0f);

        public Vector3 ClosestPoint(Vector3 position) => Shape.Closest(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Live) return false;
            return Physics.CastOne(this, ray.origin, ray.direction.normalized, maxDistance, 0f, out hitInfo);
        }

        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));
    }

    public class BoxCollider : Collider
    {
        private Vector3 m_Center;
        private Vector3 m_Size = Vector3.one;

        public Vector3 center
        {
            get => m_Center;
            set
            {
                m_Center = value;
                Changed();
            }
        }

        public Vector3 size
        {
            get => m_Size;
            set
            {
                m_Size = value;
                Changed();
            }
        }

        internal override WorldShape BuildShape()
        {
            Transform t = transform;
            return WorldShape.Box(t.TransformPoint(m_Center), t.rotation, Vector3.Scale(m_Size, t.lossyScale) * 0.5f);
        }
    }

    public class SphereCollider : Collider
    {
        private Vector3 m_Center;
        private float m_Radius = 0.5f;

        public Vector3 center
        {
            get => m_Center;
            set
            {
                m_Center = value;
                Changed();
            }
        }

        public float radius
        {
            get => m_Radius;
            set
            {
                m_Radius = value;
                Changed();
            }
        }

        internal override WorldShape BuildShape()
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            return WorldShape.Sphere(t.TransformPoint(m_Center), Math.Abs(m_Radius) * MaxAbs(s.x, MaxAbs(s.y, s.z)));
        }
    }

    public class CapsuleCollider : Collider
    {
        private Vector3 m_Center;
        private float m_Radius = 0.5f;
        private float m_Height = 2f;
        private int m_Direction = 1;

        public Vector3 center
        {
            get => m_Center;
            set
            {
                m_Center = value;
                Changed();
            }
        }

        public float radius
        {
            get => m_Radius;
            set
            {
                m_Radius = value;
                Changed();
            }
        }

        public float height
        {
            get => m_Height;
            set
            {
                m_Height = value;
                Changed();
            }
        }

        // 0: X, 1: Y, 2: Z.
        public int direction
        {
            get => m_Direction;
            set
            {
                m_Direction = value;
                Changed();
            }
        }

        internal override WorldShape BuildShape()
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            Vector3 axis = m_Direction == 0 ? Vector3.right : m_Direction == 2 ? Vector3.forward : Vector3.up;
            float along = Math.Abs(s[m_Direction]);
            float across = m_Direction == 0 ? MaxAbs(s.y, s.z) : m_Direction == 1 ? MaxAbs(s.x, s.z) : MaxAbs(s.x, s.y);
            float r = Math.Abs(m_Radius) * across;
            float half = Math.Max(0f, Math.Abs(m_Height) * along * 0.5f - r);
            Vector3 c = t.TransformPoint(m_Center);
            Vector3 w = t.rotation * axis;
            return WorldShape.Capsule(c - w * half, c + w * half, r);
        }
    }

    public class MeshCollider : Collider
    {
        private static readonly FieldInfo s_Vertices = typeof(Mesh).GetField("m_Vertices", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo s_SubMeshes = typeof(Mesh).GetField("m_SubMeshes", BindingFlags.Instance | BindingFlags.NonPublic);

        private Mesh m_Mesh;
        private object m_SeenVertices;
        private object m_SeenTriangles;

        internal static readonly List<MeshCollider> s_Meshes = new List<MeshCollider>();

        public MeshCollider()
        {
            s_Meshes.Add(this);
        }

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set
            {
                m_Mesh = value;
                Changed();
            }
        }

        /// <summary>
        /// The flag is only stored, and the shape stays the full triangle mesh whatever its value.
        /// In Unity, a convex mesh collider collides as the mesh's convex hull.
        /// </summary>
        public bool convex { get; set; }

        internal void TakeFilterMesh()
        {
            if (m_Mesh == null) sharedMesh = GetComponent<MeshFilter>()?.sharedMesh;
        }

        // The mesh's data counts as changed when its arrays are replaced.
        internal override int VersionOfData()
        {
            if (m_Mesh == null || s_Vertices == null || s_SubMeshes == null) return m_Version;
            object v = s_Vertices?.GetValue(m_Mesh), t = s_SubMeshes?.GetValue(m_Mesh);
            if (v == null || t == null || !ReferenceEquals(v, m_SeenVertices) || !ReferenceEquals(t, m_SeenTriangles))
            {
                m_SeenVertices = v;
                m_SeenTriangles = t;
                Changed();
            }
            return m_Version;
        }

        internal override WorldShape BuildShape()
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3[] local = m_Mesh != null ? m_Mesh.vertices : new Vector3[0];
            int[] tris = m_Mesh != null ? m_Mesh.triangles : new int[0];
            var world = new Vector3[local.Length];
            for (int i = 0; i < local.Length; i++) world[i] = m.MultiplyPoint3x4(local[i]);
            return WorldShape.Mesh(new MeshTree(world, tris));
        }
    }

    public enum PhysicsMaterialCombine
    {
        Average = 0,
        Multiply = 1,
        Minimum = 2,
        Maximum = 3
    }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial()
        {
        }

        public PhysicsMaterial(string name)
        {
            this.name = name;
        }

        public float dynamicFriction { get; set; } = 0.6f;

        public float staticFriction { get; set; } = 0.6f;

        public float bounciness { get; set; }

        public PhysicsMaterialCombine frictionCombine { get; set; }

    }

    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126
    }

    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1,
        Extrapolate = 2
    }

    public enum CollisionDetectionMode
    {
        Discrete = 0,
        Continuous = 1,
        ContinuousDynamic = 2,
        ContinuousSpeculative = 3
    }

    // Holds what a body is given; nothing moves it.
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }

        public Vector3 velocity
        {
            get => linearVelocity;
            set => linearVelocity = value;
        }

        public Vector3 angularVelocity { get; set; }

        public bool isKinematic { get; set; }

        public bool useGravity { get; set; } = true;

        public float mass { get; set; } = 1f;

        public float linearDamping { get; set; }

        public float drag
        {
            get => linearDamping;
            set => linearDamping = value;
        }

        public RigidbodyConstraints constraints { get; set; }

        public RigidbodyInterpolation interpolation { get; set; }

        public CollisionDetectionMode collisionDetectionMode { get; set; }

        /// <summary>
        /// This reads and writes the transform at once. In Unity, setting this moves the body, and
        /// the transform follows only after the next physics step.
        /// </summary>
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

        /// <summary>
        /// Velocity changes at once here, and for Force and Acceleration the change is one fixed
        /// step's worth. Unity holds the force until the next physics step, so velocity reads the
        /// old value until then.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force:
                    linearVelocity += force / mass * Time.fixedDeltaTime;
                    break;
                case ForceMode.Acceleration:
                    linearVelocity += force * Time.fixedDeltaTime;
                    break;
                case ForceMode.Impulse:
                    linearVelocity += force / mass;
                    break;
                case ForceMode.VelocityChange:
                    linearVelocity += force;
                    break;
            }
        }

        /// <summary>
        /// This moves the transform at once, while Unity moves the body during the next physics
        /// step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
    }

    /// <summary>
    /// This stub has no members, unlike Unity's Joint, which has a connected body, anchors and a
    /// break force.
    /// </summary>
    public class Joint : Component
    {
    }

    public class Collision
    {
        // Stand-in only: nothing is simulated, so a collision is made by whoever reports one (the game stand-in).
        public Collision(Collider collider, Vector3 relativeVelocity)
        {
            this.collider = collider;
            this.relativeVelocity = relativeVelocity;
        }

        public Collider collider { get; }

        public Vector3 relativeVelocity { get; }

        public GameObject gameObject => collider != null ? collider.gameObject : null;
    }
}
