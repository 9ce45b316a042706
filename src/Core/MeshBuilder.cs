/*
 * Collects flat-shaded quads and boxes into one vertex list with colours, normals and planar UVs,
 * and one triangle list per submesh slot, then turns them into a Mesh. A quad's front faces along
 * Cross(d - a, b - a); a quad whose last two corners meet is a triangle.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LostCity.Core
{
    public sealed class MeshBuilder
    {
        static readonly Color32 White = new Color32(255, 255, 255, 255);

        /// <summary>UVs are the face's planar coordinates in metres times this.</summary>
        public float UvScale = 1f;

        readonly List<Vector3> _vertices = new List<Vector3>();
        readonly List<Vector3> _normals = new List<Vector3>();
        readonly List<Color32> _colors = new List<Color32>();
        readonly List<Vector2> _uvs = new List<Vector2>();
        readonly List<List<int>> _slots = new List<List<int>>();

        public int Triangles { get; private set; }

        public void Quad(int slot, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            => Quad(slot, a, b, c, d, White);

        public void Quad(int slot, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color32 color)
        {
            Vector3 n = Vector3.Cross(d - b, c - a);
            if (n.sqrMagnitude < 1e-12f) return;
            n.Normalize();
            while (_slots.Count <= slot) _slots.Add(new List<int>());
            List<int> tris = _slots[slot];
            int i = _vertices.Count;
            foreach (Vector3 p in new[] { a, b, c, d })
            {
                _vertices.Add(p);
                _normals.Add(n);
                _colors.Add(color);
                _uvs.Add(Uv(p, n));
            }
            if (d != c && d != a && c != a)
            {
                tris.Add(i); tris.Add(i + 3); tris.Add(i + 2);
                Triangles++;
            }
            if (b != c && b != a && c != a)
            {
                tris.Add(i); tris.Add(i + 2); tris.Add(i + 1);
                Triangles++;
            }
        }

        public void Box(int slot, Vector3 center, Vector3 size, Color32 color)
            => Box(slot, center, size, Quaternion.identity, color, false, false);

        /// <summary>A box turned by rot; openTop and openBottom leave out its top and bottom faces.</summary>
        public void Box(int slot, Vector3 center, Vector3 size, Quaternion rot, Color32 color, bool openTop, bool openBottom)
        {
            Vector3 h = size * 0.5f;
            Vector3 P(float x, float y, float z) => center + rot * new Vector3(x * h.x, y * h.y, z * h.z);
            Vector3 p000 = P(-1, -1, -1), p100 = P(1, -1, -1), p010 = P(-1, 1, -1), p110 = P(1, 1, -1);
            Vector3 p001 = P(-1, -1, 1), p101 = P(1, -1, 1), p011 = P(-1, 1, 1), p111 = P(1, 1, 1);
            Face(slot, p000, p010, p110, p100, rot * Vector3.back, color);
            Face(slot, p101, p111, p011, p001, rot * Vector3.forward, color);
            Face(slot, p001, p011, p010, p000, rot * Vector3.left, color);
            Face(slot, p100, p110, p111, p101, rot * Vector3.right, color);
            if (!openTop) Face(slot, p010, p011, p111, p110, rot * Vector3.up, color);
            if (!openBottom) Face(slot, p000, p100, p101, p001, rot * Vector3.down, color);
        }

        /// <summary>A quad turned so that its front faces outward.</summary>
        public void Face(int slot, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward, Color32 color)
        {
            if (Vector3.Dot(Vector3.Cross(d - b, c - a), outward) < 0f) Quad(slot, a, d, c, b, color);
            else Quad(slot, a, b, c, d, color);
        }

        public Mesh ToMesh(string name, int submeshCount)
        {
            var mesh = new Mesh { name = name };
            if (_vertices.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(_vertices);
            mesh.normals = _normals.ToArray();
            mesh.colors32 = _colors.ToArray();
            mesh.uv = _uvs.ToArray();
            mesh.subMeshCount = submeshCount;
            for (int s = 0; s < submeshCount; s++)
                mesh.SetTriangles(s < _slots.Count ? _slots[s] : new List<int>(), s);
            mesh.RecalculateBounds();
            return mesh;
        }

        Vector2 Uv(Vector3 p, Vector3 n)
        {
            float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
            Vector2 uv = ax >= ay && ax >= az ? new Vector2(p.z, p.y)
                       : ay >= az ? new Vector2(p.x, p.z)
                       : new Vector2(p.x, p.y);
            return uv * UvScale;
        }
    }
}
