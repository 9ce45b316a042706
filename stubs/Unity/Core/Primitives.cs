// Stand-in for UnityEngine (Unity 6): the meshes of GameObject.CreatePrimitive, built in code (a unit cube for the solid shapes, a quad, a plane).
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Primitives
    {
        internal static Mesh MeshFor(PrimitiveType type)
        {
            switch (type)
            {
                case PrimitiveType.Quad:
                    return Flat("Quad", 0.5f, false);
                case PrimitiveType.Plane:
                    // Unity's plane is the same ten units wide but is split into a grid of 121
                    // vertices; this one has four.
                    return Flat("Plane", 5f, true);
                default:
                    // Sphere, capsule and cylinder all get the unit cube here, while Unity gives
                    // each its own rounded mesh, with capsule and cylinder two units tall.
                    return Cube(type.ToString());
            }
        }

        // A square facing -Z (a quad) or +Y (a plane), half wide h.
        private static Mesh Flat(string name, float h, bool plane)
        {
            var mesh = new Mesh { name = name };
            mesh.vertices = plane
                ? new[] { new Vector3(-h, 0f, -h), new Vector3(-h, 0f, h), new Vector3(h, 0f, h), new Vector3(h, 0f, -h) }
                : new[] { new Vector3(-h, -h, 0f), new Vector3(-h, h, 0f), new Vector3(h, h, 0f), new Vector3(h, -h, 0f) };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh Cube(string name)
        {
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 n in normals)
            {
                Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 v = Vector3.Cross(n, u);
                int i = verts.Count;
                verts.Add((n - u - v) * 0.5f);
                verts.Add((n + u - v) * 0.5f);
                verts.Add((n + u + v) * 0.5f);
                verts.Add((n - u + v) * 0.5f);
                uvs.Add(new Vector2(0f, 0f));
                uvs.Add(new Vector2(0f, 1f));
                uvs.Add(new Vector2(1f, 1f));
                uvs.Add(new Vector2(1f, 0f));
                tris.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
            }
            var mesh = new Mesh { name = name };
            mesh.vertices = verts.ToArray();
            mesh.uv = uvs.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
