using System.Collections.Generic;
using UnityEngine;

namespace LostCity.Gen
{
    public enum RouteKind { Walk, Rest }

    public sealed class Extrusion
    {
        public readonly List<Vector2> Profile = new List<Vector2>();
        public float XMin, XMax;
        public Surface Surface;
    }

    // A named group of geometry: boxes, extruded profiles and free panels.
    public sealed class Piece
    {
        public readonly string Name;
        public readonly List<Block> Blocks = new List<Block>();
        public readonly List<Extrusion> Extrusions = new List<Extrusion>();
        public readonly List<Panel> Panels = new List<Panel>();   // custom triangles/quads

        public Piece(string name) { Name = name; }

        public static readonly Color32 White = new Color32(255, 255, 255, 255);
        public Color32 Tint = White;

        public void Box(Vector3 center, Vector3 size, Surface surface,
            bool collider = true, bool visible = true)
        {
            Blocks.Add(new Block
            {
                Center = center, Size = size, Rotation = Quaternion.identity,
                Surface = surface, Collider = collider, Visible = visible, Tint = Tint
            });
        }

        public void MinMax(Vector3 min, Vector3 max, Surface surface,
            bool collider = true, bool visible = true)
        {
            var size = max - min;
            // A collider under a centimetre thick is a crack a physics body can fall
            // through; never emit one from a corner that lands exactly on a face.
            if (size.x <= 0.01f || size.y <= 0.01f || size.z <= 0.01f) return;
            Box((min + max) * 0.5f, size, surface, collider, visible);
        }

        // A quad given its four corners in order; the winding is arranged so the face
        // points in `facing`.
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 facing,
            Surface surface, bool collider = true)
        {
            var n = Vector3.Cross(d - a, b - a);
            if (Vector3.Dot(n, facing) < 0) { var t = b; b = d; d = t; }
            Panels.Add(new Panel { A = a, B = b, C = c, D = d, Surface = surface,
                Collider = collider, Tint = Tint });
        }

        // A box turned by `rotation`, so long thin boxes can read as beams and planks.
        public void Rotated(Vector3 center, Vector3 size, Quaternion rotation,
            Surface surface, bool collider = true, bool visible = true)
        {
            Blocks.Add(new Block
            {
                Center = center, Size = size, Rotation = rotation,
                Surface = surface, Collider = collider, Visible = visible, Tint = Tint
            });
        }

        // A triangular face; degenerate quad is fine for the renderer.
        public void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 facing, Surface surface)
        {
            Quad(a, b, c, c, facing, surface, false);
        }

        // A vertical prism standing with its base ring on `bottom`, with an optional
        // invisible box collider around it.
        public void Prism(Vector3 bottom, float radius, float height, int sides,
            Surface surface, bool collider = true, bool caps = true, float yaw = 0f)
        {
            if (radius <= 0.01f || height <= 0.01f) return;
            Vector3 top = bottom + Vector3.up * height;
            for (int i = 0; i < sides; i++)
            {
                float a0 = yaw * Mathf.Deg2Rad + i * Mathf.PI * 2f / sides;
                float a1 = yaw * Mathf.Deg2Rad + (i + 1) * Mathf.PI * 2f / sides;
                Vector3 d0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)) * radius;
                Vector3 d1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1)) * radius;
                var facing = (d0 + d1).normalized;
                Quad(bottom + d0, bottom + d1, top + d1, top + d0, facing, surface, false);
                if (caps)
                {
                    Tri(top, top + d0, top + d1, Vector3.up, surface);
                    Tri(bottom, bottom + d1, bottom + d0, Vector3.down, surface);
                }
            }
            if (collider)
                Rotated(bottom + Vector3.up * height * 0.5f, new Vector3(radius * 1.4f, height, radius * 1.4f),
                    Quaternion.Euler(0, -yaw, 0), surface, true, false);
        }

        // A capped tube between two points.
        public void Tube(Vector3 a, Vector3 b, float radius, int sides, Surface surface,
            bool collider = false)
        {
            var axis = b - a;
            float len = axis.magnitude;
            if (len < 0.01f) return;
            var rot = Quaternion.FromToRotation(Vector3.up, axis / len);
            Vector3 prev = Vector3.zero;
            for (int i = 0; i <= sides; i++)
            {
                float angle = i * Mathf.PI * 2 / sides;
                var raw = new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);
                var ring = rot * raw;
                if (i > 0)
                {
                    var n = (ring + prev).normalized;
                    Quad(a + prev, a + ring, b + ring, b + prev, n, surface, false);
                }
                prev = ring;
            }
            var cap = (b - a) / len;
            for (int i = 0; i < sides; i++)
            {
                float a0 = i * Mathf.PI * 2 / sides, a1 = (i + 1) * Mathf.PI * 2 / sides;
                var r0 = rot * new Vector3(Mathf.Cos(a0) * radius, 0, Mathf.Sin(a0) * radius);
                var r1 = rot * new Vector3(Mathf.Cos(a1) * radius, 0, Mathf.Sin(a1) * radius);
                Tri(a, a + r0, a + r1, -cap, surface);
                Tri(b, b + r0, b + r1, cap, surface);
            }
            if (collider)
                Rotated((a + b) * 0.5f, new Vector3(radius * 1.4f, len, radius * 1.4f),
                    rot, surface, true, false);
        }

        // The sloped sides of a cone with its tip `height` above `bottom`.
        public void Cone(Vector3 bottom, float radius, float height, int sides, Surface surface)
        {
            Vector3 tip = bottom + Vector3.up * height;
            for (int i = 0; i < sides; i++)
            {
                float a0 = i * Mathf.PI * 2f / sides;
                float a1 = (i + 1) * Mathf.PI * 2f / sides;
                var d0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)) * radius;
                var d1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1)) * radius;
                Tri(bottom + d0, bottom + d1, tip, ((d0 + d1).normalized * height + Vector3.up * radius).normalized, surface);
            }
        }

        // A beam along an arbitrary axis, oriented so its width and thickness stay square to
        // it.
        public void Beam(Vector3 a, Vector3 b, float width, float thickness, Surface surface)
        {
            var axis = b - a;
            float len = axis.magnitude;
            if (len < 0.01f) return;
            var rot = Quaternion.LookRotation(axis / len, Vector3.up);
            var centre = (a + b) * 0.5f - rot * new Vector3(0, thickness * 0.5f, 0);
            Rotated(centre, new Vector3(width, thickness, len), rot, surface, true, true);
        }
    }
}
