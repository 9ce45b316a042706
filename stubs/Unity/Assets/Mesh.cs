// Stand-in for UnityEngine (Unity 6): Mesh holding its vertex data and per-submesh triangle lists in memory.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a mesh's vertex attributes and per-submesh index lists in managed arrays; getters hand
    /// out copies and setters store new arrays. Vertex, attribute and index writes are checked, and
    /// a bad one logs an error and keeps the old data. Vertex writes are bounded by the 16-bit
    /// index limit and trim the other attributes to the new count. Index writes are checked against
    /// the current vertex count, so vertices must be set before triangles.
    /// </summary>
    public enum MeshTopology
    {
        Triangles = 0,
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector2[] m_UV = new Vector2[0];
        private Color32[] m_Colors = new Color32[0];
        // Arrays and the submesh list are replaced, never changed in place, so a copied mesh shares none of its state.
        private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        private Bounds m_Bounds;

        public Mesh()
        {
            name = "";
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        /// <summary>
        /// Always true here, while a Unity mesh reads false after UploadMeshData(true) or when
        /// imported without read/write access.
        /// </summary>
        public bool isReadable => true;

        public int vertexCount => m_Vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                if (!CheckVertexCount(value.Length))
                {
                    return;
                }
                m_Vertices = (Vector3[])value.Clone();
                TrimAttributes();
            }
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = Attribute(value, m_Normals, "normals");
        }

        public Vector2[] uv
        {
            get => (Vector2[])m_UV.Clone();
            set => m_UV = Attribute(value, m_UV, "uv");
        }

        public Color32[] colors32
        {
            get => (Color32[])m_Colors.Clone();
            set => m_Colors = Attribute(value, m_Colors, "colors");
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException("subMeshCount can't be negative");
                }
                var subMeshes = new List<int[]>(m_SubMeshes);
                while (subMeshes.Count > value)
                {
                    subMeshes.RemoveAt(subMeshes.Count - 1);
                }
                while (subMeshes.Count < value)
                {
                    subMeshes.Add(new int[0]);
                }
                m_SubMeshes = subMeshes;
            }
        }

        // All submeshes' triangles, one after the other; setting makes a single submesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var sub in m_SubMeshes)
                {
                    all.AddRange(sub);
                }
                return all.ToArray();
            }
            set
            {
                if (!CheckIndices(value, value.Length))
                {
                    return;
                }
                m_SubMeshes = new List<int[]> { (int[])value.Clone() };
                RecalculateBounds();
            }
        }

        public Bounds bounds
        {
            get => m_Bounds;
            set => m_Bounds = value;
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            if (!CheckVertexCount(inVertices.Count))
            {
                return;
            }
            m_Vertices = inVertices.ToArray();
            TrimAttributes();
        }

        public void SetTriangles(List<int> list, int submesh)
        {
            int[] triangles = list.ToArray();
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            if (!CheckIndices(triangles, triangles.Length))
            {
                return;
            }
            m_SubMeshes = new List<int[]>(m_SubMeshes) { [submesh] = triangles };
            RecalculateBounds();
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Debug.LogError("Failed getting triangles. Submesh index is out of bounds.");
                return new int[0];
            }
            return (int[])m_SubMeshes[submesh].Clone();
        }

        public uint GetIndexCount(int submesh) => (uint)m_SubMeshes[submesh].Length;

        public MeshTopology GetTopology(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                throw new IndexOutOfRangeException("Submesh index is out of bounds.");
            }
            // Always Triangles here, whereas a Unity submesh may use other topologies such as
            // lines or points.
            return MeshTopology.Triangles;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = default;
                return;
            }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (var v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed per vertex; vertices shared by no triangle keep a zero normal.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (var sub in m_SubMeshes)
            {
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    int a = sub[i], b = sub[i + 1], c = sub[i + 2];
                    Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += face;
                    n[b] += face;
                    n[c] += face;
                }
            }
            for (int i = 0; i < n.Length; i++)
            {
                n[i] = n[i].normalized;
            }
            m_Normals = n;
        }

        private bool CheckVertexCount(int count)
        {
            if (indexFormat == IndexFormat.UInt16 && count > 65535)
            {
                Debug.LogError("Mesh '" + name + "': " + count + " vertices exceed the 65535 of a 16-bit index buffer; set indexFormat to UInt32.");
                return false;
            }
            return true;
        }

        private bool CheckIndices(int[] indices, int length)
        {
            if (length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return false;
            }
            foreach (int i in indices)
            {
                if (i < 0 || i >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + length + ", VertexCount: " + m_Vertices.Length);
                    return false;
                }
            }
            return true;
        }

        private T[] Attribute<T>(T[] values, T[] current, string what)
        {
            if (values.Length != 0 && values.Length != m_Vertices.Length)
            {
                Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return current;
            }
            return (T[])values.Clone();
        }

        // Attributes that no longer match the vertex count are dropped, as Unity resizes them.
        private void TrimAttributes()
        {
            int n = m_Vertices.Length;
            if (m_Normals.Length != n) Array.Resize(ref m_Normals, m_Normals.Length == 0 ? 0 : n);
            if (m_UV.Length != n) Array.Resize(ref m_UV, m_UV.Length == 0 ? 0 : n);
            if (m_Colors.Length != n) Array.Resize(ref m_Colors, m_Colors.Length == 0 ? 0 : n);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }
}
