// Stand-in for UnityEngine (Unity 6): Physics queries (rays, sphere casts, overlaps, checks) against the enabled colliders of the loaded scenes, RaycastHit, QueryTriggerInteraction and LayerMask with its layer table.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal int m_TriangleIndex;

        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public Collider collider => m_Collider;

        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;

        public Transform transform
        {
            get
            {
                Rigidbody rb = rigidbody;
                if (rb != null) return rb.transform;
                return m_Collider != null ? m_Collider.transform : null;
            }
        }

        public int triangleIndex => m_TriangleIndex;
    }

    public struct LayerMask
    {
        private static readonly string[] s_Names = new string[32];

        /// <summary>
        /// Layer names come from this fixed table, not from the project's layer settings as in
        /// Unity.
        /// </summary>
        static LayerMask()
        {
            SetLayerName(0, "Default");
            SetLayerName(1, "TransparentFX");
            SetLayerName(2, "Ignore Raycast");
            SetLayerName(4, "Water");
            SetLayerName(5, "UI");
            SetLayerName(6, "Map");
            SetLayerName(7, "Terrain");
            SetLayerName(8, "InvisWall");
            SetLayerName(9, "Character");
        }

        internal static void SetLayerName(int layer, string name)
        {
            if (layer < 0 || layer > 31) throw new ArgumentOutOfRangeException(nameof(layer));
            for (int i = 0; i < 32; i++)
            {
                if (s_Names[i] == name) s_Names[i] = null;
            }
            s_Names[layer] = name;
        }

        private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_Names[layer] ?? "" : "";

        public static int NameToLayer(string layerName) => Array.IndexOf(s_Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        private static readonly HashSet<(Collider, Collider)> s_IgnoredPairs = new HashSet<(Collider, Collider)>();
        private static readonly int[] s_LayerCollision = Enumerable.Repeat(~0, 32).ToArray();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool queriesHitTriggers { get; set; } = true;

        // Transforms are read as they are at each query, so there is nothing to carry over.
        public static void SyncTransforms()
        {
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) s_IgnoredPairs.Add((collider1, collider2));
            else
            {
                s_IgnoredPairs.Remove((collider1, collider2));
                s_IgnoredPairs.Remove((collider2, collider1));
            }
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (ignore)
            {
                s_LayerCollision[layer1] &= ~(1 << layer2);
                s_LayerCollision[layer2] &= ~(1 << layer1);
            }
            else
            {
                s_LayerCollision[layer1] |= 1 << layer2;
                s_LayerCollision[layer2] |= 1 << layer1;
            }
        }

        internal static void Reset()
        {
            s_Tree = null;
            s_Moved.Clear();
            s_IgnoredPairs.Clear();
            for (int i = 0; i < 32; i++) s_LayerCollision[i] = ~0;
            gravity = new Vector3(0f, -9.81f, 0f);
            queriesHitTriggers = true;
        }

        // ---- candidates ----

        // Bumped by every change to the set of colliders (new colliders).
        internal static int s_WorldVersion;
        private static int s_TreeVersion = -1;
        private static ColliderTree s_Tree;

        // Colliders moved or changed since the tree took their boxes: the tree passes over them and queries test
        // them directly, until there are so many that the tree is refitted.
        internal static readonly HashSet<Collider> s_Moved = new HashSet<Collider>();

        internal static void Moved(GameObject go)
        {
            if (go == null) return;
            foreach (Component c in go.ComponentList)
            {
                if (c is Collider col) s_Moved.Add(col);
            }
        }

        private static ColliderTree Tree
        {
            get
            {
                MeshCollider.s_Meshes.RemoveAll(m => m.m_Destroyed);
                foreach (MeshCollider m in MeshCollider.s_Meshes) m.VersionOfData();
                if (s_Tree == null || s_TreeVersion != s_WorldVersion || s_Moved.Count > 256)
                {
                    Collider.s_All.RemoveAll(x => x.m_Destroyed);
                    var all = Collider.s_All.FindAll(c => c.gameObject != null && c.gameObject.SceneData != null);
                    if (s_Tree == null || !s_Tree.Refit(all)) s_Tree = new ColliderTree(all);
                    s_TreeVersion = s_WorldVersion;
                    s_Moved.Clear();
                }
                return s_Tree;
            }
        }

        private static Func<Collider, bool> Filter(int layerMask, QueryTriggerInteraction qti)
        {
            bool triggers = qti == QueryTriggerInteraction.Collide || qti == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            return c => c.Live && (layerMask & (1 << c.gameObject.layer)) != 0 && (!c.isTrigger || triggers) && c.gameObject.SceneData != null;
        }

        internal static bool CastOne(Collider c, Vector3 origin, Vector3 dir, float max, float radius, out RaycastHit hit)
        {
            hit = default;
            WorldShape s = c.Shape;
            if (radius <= 0f && !float.IsInfinity(max))
            {
                Vector3 end = origin + dir * max;
                if (!Geometry.AabbOverlap(s.Aabb, WorldShape.MinMax(Vector3.Min(origin, end), Vector3.Max(origin, end)))) return false;
            }
            if (!s.Cast(origin, dir, max, radius, out float t, out Vector3 p, out Vector3 n, out int tri)) return false;
            hit = new RaycastHit { point = p, normal = n, distance = t, m_Collider = c, m_TriangleIndex = tri };
            return true;
        }

        private static List<RaycastHit> CastAll(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction qti, bool withOverlaps)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 0.5f) return hits;
            WorldShape start = radius > 0f ? WorldShape.Sphere(origin, radius) : null;
            foreach (Collider c in Tree.AlongRay(origin, dir, maxDistance, radius, Filter(layerMask, qti)))
            {
                if (CastOne(c, origin, dir, maxDistance, radius, out RaycastHit h)) hits.Add(h);
                else if (withOverlaps && start != null && c.Shape.Overlaps(start))
                {
                    hits.Add(new RaycastHit { point = Vector3.zero, normal = -dir, distance = 0f, m_Collider = c, m_TriangleIndex = -1 });
                }
            }
            // Hits come back nearest first. Unity leaves the order of RaycastAll and SphereCastAll
            // results undefined, so code that works here may get them in another order in the
            // engine.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static bool First(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction qti, out RaycastHit hit)
        {
            List<RaycastHit> hits = CastAll(origin, direction, radius, maxDistance, layerMask, qti, false);
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        // ---- rays ----

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out _);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), results);

        private static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return First(start, d, 0f, d.magnitude, layerMask, queryTriggerInteraction, out hitInfo);
        }

        // ---- sphere casts ----

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        // ---- overlaps ----

        private static List<Collider> Overlap(WorldShape q, int layerMask, QueryTriggerInteraction qti)
        {
            var list = new List<Collider>();
            foreach (Collider c in Tree.Within(q.Aabb, Filter(layerMask, qti)))
            {
                if (c.Shape.Overlaps(q)) list.Add(c);
            }
            return list;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(WorldShape.Sphere(position, radius), layerMask, queryTriggerInteraction).ToArray();

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(WorldShape.Box(center, Orientation(orientation), halfExtents), layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default,
            int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlap(WorldShape.Box(center, Orientation(orientation), halfExtents), mask, queryTriggerInteraction), results);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(WorldShape.Sphere(position, radius), layerMask, queryTriggerInteraction).Count > 0;

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layermask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(WorldShape.Box(center, Orientation(orientation), halfExtents), layermask, queryTriggerInteraction).Count > 0;

        // A default (all zero) quaternion is taken as no rotation.
        private static Quaternion Orientation(Quaternion q) =>
            q.x == 0f && q.y == 0f && q.z == 0f && q.w == 0f ? Quaternion.identity : q;

        // The point of the collider, placed at position/rotation instead of where it is, nearest to point.
        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation)
        {
            Transform t = collider.transform;
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 there = t.position + t.rotation * local;
            Vector3 c = collider.ClosestPoint(there);
            return position + rotation * (Quaternion.Inverse(t.rotation) * (c - t.position));
        }
    }

    // A bounding volume tree over the colliders' world boxes, refitted when many have moved and rebuilt when the colliders change.
    internal sealed class ColliderTree
    {
        private readonly Collider[] m_Colliders;
        private readonly Bounds[] m_Boxes;
        private readonly HashSet<Collider> m_Set;
        private readonly List<Node> m_Nodes = new List<Node>();

        private struct Node
        {
            internal Vector3 Min, Max;
            internal int Left, Right, Start, Count;
        }

        internal ColliderTree(List<Collider> colliders)
        {
            m_Colliders = colliders.ToArray();
            m_Set = new HashSet<Collider>(m_Colliders);
            m_Boxes = new Bounds[m_Colliders.Length];
            for (int i = 0; i < m_Colliders.Length; i++) m_Boxes[i] = m_Colliders[i].Shape.Aabb;
            var order = new int[m_Colliders.Length];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            if (order.Length > 0) Build(order, 0, order.Length);
            var sorted = new Collider[order.Length];
            var boxes = new Bounds[order.Length];
            for (int i = 0; i < order.Length; i++)
            {
                sorted[i] = m_Colliders[order[i]];
                boxes[i] = m_Boxes[order[i]];
            }
            m_Colliders = sorted;
            m_Boxes = boxes;
        }

        // The same colliders as the tree holds: their boxes are taken again and the nodes grown or shrunk
        // around them, children before parents. False when the set of colliders has changed.
        internal bool Refit(List<Collider> colliders)
        {
            if (colliders.Count != m_Colliders.Length || !colliders.TrueForAll(m_Set.Contains)) return false;
            for (int i = 0; i < m_Colliders.Length; i++) m_Boxes[i] = m_Colliders[i].Shape.Aabb;
            for (int k = m_Nodes.Count - 1; k >= 0; k--)
            {
                Node n = m_Nodes[k];
                if (n.Left >= 0)
                {
                    n.Min = Vector3.Min(m_Nodes[n.Left].Min, m_Nodes[n.Right].Min);
                    n.Max = Vector3.Max(m_Nodes[n.Left].Max, m_Nodes[n.Right].Max);
                }
                else
                {
                    n.Min = Vector3.positiveInfinity;
                    n.Max = Vector3.negativeInfinity;
                    for (int i = n.Start; i < n.Start + n.Count; i++)
                    {
                        n.Min = Vector3.Min(n.Min, m_Boxes[i].min);
                        n.Max = Vector3.Max(n.Max, m_Boxes[i].max);
                    }
                }
                m_Nodes[k] = n;
            }
            return true;
        }

        private int Build(int[] order, int start, int count)
        {
            Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity, clo = lo, chi = hi;
            for (int i = start; i < start + count; i++)
            {
                Bounds b = m_Boxes[order[i]];
                lo = Vector3.Min(lo, b.min);
                hi = Vector3.Max(hi, b.max);
                clo = Vector3.Min(clo, b.center);
                chi = Vector3.Max(chi, b.center);
            }
            int index = m_Nodes.Count;
            m_Nodes.Add(new Node { Min = lo, Max = hi, Left = -1, Right = -1, Start = start, Count = count });
            if (count <= 4) return index;
            Vector3 ext = chi - clo;
            int axis = ext.x >= ext.y && ext.x >= ext.z ? 0 : ext.y >= ext.z ? 1 : 2;
            var keys = new float[count];
            var slice = new int[count];
            for (int i = 0; i < count; i++)
            {
                slice[i] = order[start + i];
                keys[i] = m_Boxes[slice[i]].center[axis];
            }
            Array.Sort(keys, slice);
            Array.Copy(slice, 0, order, start, count);
            int half = count / 2;
            int left = Build(order, start, half);
            int right = Build(order, start + half, count - half);
            Node n = m_Nodes[index];
            n.Left = left;
            n.Right = right;
            m_Nodes[index] = n;
            return index;
        }

        internal IEnumerable<Collider> AlongRay(Vector3 o, Vector3 dir, float max, float grow, Func<Collider, bool> keep)
        {
            if (float.IsInfinity(max)) max = 1e7f;
            Vector3 inv = new Vector3(1f / dir.x, 1f / dir.y, 1f / dir.z);
            Vector3 g = Vector3.one * (grow + 1e-3f);
            var stack = new Stack<int>();
            if (m_Nodes.Count > 0) stack.Push(0);
            while (stack.Count > 0)
            {
                Node n = m_Nodes[stack.Pop()];
                if (!Geometry.RayAabb(o, inv, n.Min - g, n.Max + g, max)) continue;
                if (n.Left >= 0)
                {
                    stack.Push(n.Left);
                    stack.Push(n.Right);
                    continue;
                }
                for (int i = n.Start; i < n.Start + n.Count; i++)
                {
                    Bounds b = m_Boxes[i];
                    if (Geometry.RayAabb(o, inv, b.min - g, b.max + g, max) && keep(m_Colliders[i]) && !Physics.s_Moved.Contains(m_Colliders[i])) yield return m_Colliders[i];
                }
            }
            foreach (Collider c in Physics.s_Moved.ToArray())
            {
                if (!keep(c)) continue;
                Bounds b = c.Shape.Aabb;
                if (Geometry.RayAabb(o, inv, b.min - g, b.max + g, max)) yield return c;
            }
        }

        internal IEnumerable<Collider> Within(Bounds box, Func<Collider, bool> keep)
        {
            var stack = new Stack<int>();
            if (m_Nodes.Count > 0) stack.Push(0);
            while (stack.Count > 0)
            {
                Node n = m_Nodes[stack.Pop()];
                if (!Geometry.AabbOverlap(WorldShape.MinMax(n.Min, n.Max), box)) continue;
                if (n.Left >= 0)
                {
                    stack.Push(n.Left);
                    stack.Push(n.Right);
                    continue;
                }
                for (int i = n.Start; i < n.Start + n.Count; i++)
                {
                    if (Geometry.AabbOverlap(m_Boxes[i], box) && keep(m_Colliders[i]) && !Physics.s_Moved.Contains(m_Colliders[i])) yield return m_Colliders[i];
                }
            }
            foreach (Collider c in Physics.s_Moved.ToArray())
            {
                if (keep(c) && Geometry.AabbOverlap(c.Shape.Aabb, box)) yield return c;
            }
        }
    }
}
