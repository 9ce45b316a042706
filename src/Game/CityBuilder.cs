/*
 * Turns the generator's pieces into GameObjects under the city root: one child per piece, named
 * after it and on the climbable layer. A piece's visible blocks, extrusions and panels become one
 * mesh with a submesh per surface, the materials coming from the library and the tints going into
 * the vertex colours. Blocks with a collider get a box collider (a turned block on its own turned
 * child), panels with a collider and extrusions a mesh collider, all with the ground's physics
 * material. Colliders of the city's own dam and of plain building facades sit on a child of their
 * own that carries the game's climb modifier with the session's stamina multiplier. The builder
 * counts what it made and hashes the content it was given.
 */
using System.Collections.Generic;
using LostCity.Core;
using LostCity.Gen;
using UnityEngine;

namespace LostCity.Game
{
    /// <summary>
    /// Build walks the pieces in order, feeding each into the running hash and then into Make. Make
    /// gathers one render mesh whose submesh order is the order surfaces first appear, one collider
    /// mesh per climb kind, and one child holder per kind that ClimbKind keeps. The counters add up
    /// over all pieces.
    /// </summary>
    public sealed class CityBuilder
    {
        readonly MaterialLibrary _materials;
        readonly GenSettings _settings;
        readonly int _layer;
        readonly PhysicsMaterial _ground;

        public int Triangles;
        /// <summary>
        /// Indexed by the Surface value, so every Surface must cast to an index below 29.
        /// </summary>
        public readonly int[] TrianglesBySurface = new int[29];
        public int Renderers;
        public int Colliders;
        public ulong ContentHash;

        public CityBuilder(MaterialLibrary materials, GenSettings settings, int layer, PhysicsMaterial ground)
        {
            _materials = materials;
            _settings = settings;
            _layer = layer;
            _ground = ground;
        }

        public void Build(CityLayout layout, Transform root)
        {
            var hash = new Hash.Running();
            foreach (Piece piece in layout.Pieces)
            {
                // The hash is taken from the pieces as given, before any GameObject for them
                // exists.
                Add(hash, piece);
                Make(piece, root);
            }
            ContentHash = hash.Value;
        }

        void Make(Piece piece, Transform root)
        {
            var go = new GameObject(piece.Name) { layer = _layer };
            go.transform.SetParent(root, false);
            var mesh = new MeshBuilder();
            var surfaces = new List<Surface>();
            var holders = new Dictionary<string, GameObject>();
            var shapes = new Dictionary<string, MeshBuilder>();

            // Submesh indices follow first use: Concrete, Glass, Concrete get slots 0, 1, 0, and
            // the material array is filled in that same order.
            int Slot(Surface s)
            {
                int i = surfaces.IndexOf(s);
                if (i >= 0) return i;
                surfaces.Add(s);
                return surfaces.Count - 1;
            }

            // A null kind leaves colliders on the piece's own object; each named kind gets one
            // child, made on first use, whose climb modifier carries that kind's multiplier.
            GameObject Holder(Surface s)
            {
                string kind = ClimbKind(piece, s, out float multiplier);
                if (kind == null) return go;
                if (holders.TryGetValue(kind, out GameObject h)) return h;
                h = new GameObject(kind) { layer = _layer };
                h.transform.SetParent(go.transform, false);
                h.AddComponent<ClimbModifierSurface>().staminaUsageMultiplier = multiplier;
                holders[kind] = h;
                return h;
            }

            // Collider meshes are split by kind, with an empty key for plain ones; calling Holder
            // here makes sure the child exists when the collider mesh is attached to it
            // afterwards.
            MeshBuilder Shape(Surface s)
            {
                string kind = ClimbKind(piece, s, out _) ?? "";
                if (!shapes.TryGetValue(kind, out MeshBuilder b)) shapes[kind] = b = new MeshBuilder();
                Holder(s);
                return b;
            }

            foreach (Block b in piece.Blocks)
            {
                if (b.Visible)
                {
                    int before = mesh.Triangles;
                    mesh.Box(Slot(b.Surface), b.Center, b.Size, b.Rotation, b.Tint, false, false);
                    Count(b.Surface, mesh.Triangles - before);
                }
                // Visibility and collision are separate: a hidden block can still collide, and a
                // visible one without the flag only renders.
                if (!b.Collider) continue;
                GameObject holder = Holder(b.Surface);
                BoxCollider box;
                // A BoxCollider cannot be turned against its object, so a turned block gets a
                // child with its position and rotation; an upright one goes on the holder, placed
                // by centre.
                if (b.Rotation != Quaternion.identity)
                {
                    var turned = new GameObject("Box") { layer = _layer };
                    turned.transform.SetParent(holder.transform, false);
                    turned.transform.localPosition = b.Center;
                    turned.transform.localRotation = b.Rotation;
                    box = turned.AddComponent<BoxCollider>();
                }
                else
                {
                    box = holder.AddComponent<BoxCollider>();
                    box.center = b.Center;
                }
                box.size = b.Size;
                box.sharedMaterial = _ground;
                Colliders++;
            }

            foreach (Extrusion e in piece.Extrusions)
            {
                int before = mesh.Triangles;
                Extrude(mesh, Slot(e.Surface), e, piece.Tint);
                Count(e.Surface, mesh.Triangles - before);
                // Every extrusion also collides, drawn into slot 0 of the single-submesh collider
                // mesh, painted with the piece's tint.
                Extrude(Shape(e.Surface), 0, e, piece.Tint);
            }

            foreach (Panel p in piece.Panels)
            {
                int before = mesh.Triangles;
                mesh.Quad(Slot(p.Surface), p.A, p.B, p.C, p.D, p.Tint);
                Count(p.Surface, mesh.Triangles - before);
                if (p.Collider) Shape(p.Surface).Quad(0, p.A, p.B, p.C, p.D, p.Tint);
            }

            if (mesh.Triangles > 0)
            {
                go.AddComponent<MeshFilter>().sharedMesh = mesh.ToMesh(piece.Name, surfaces.Count);
                var materials = new Material[surfaces.Count];
                for (int i = 0; i < materials.Length; i++) materials[i] = _materials.For(surfaces[i]);
                go.AddComponent<MeshRenderer>().sharedMaterials = materials;
                Renderers++;
            }

            foreach (KeyValuePair<string, MeshBuilder> shape in shapes)
            {
                // A builder can be empty, for example when Shape was reached for an extrusion
                // whose profile has under three points and so drew nothing.
                if (shape.Value.Triangles == 0) continue;
                // An empty key means the piece's own object; any other key is in holders because
                // Shape called Holder.
                GameObject holder = shape.Key.Length == 0 ? go : holders[shape.Key];
                var collider = holder.AddComponent<MeshCollider>();
                collider.sharedMesh = shape.Value.ToMesh(piece.Name + "_Collider", 1);
                collider.sharedMaterial = _ground;
                Colliders++;
            }
        }

        void Count(Surface s, int triangles)
        {
            Triangles += triangles;
            TrianglesBySurface[(int)s] += triangles;
        }

        /// <summary>
        /// "Dam" for the city's own dam and "Facade" for the plain outer walls of a building (a piece
        /// named B and a digit), each with its stamina multiplier; null for anything else or a
        /// multiplier of 1.
        /// </summary>
        string ClimbKind(Piece piece, Surface s, out float multiplier)
        {
            multiplier = 1f;
            string kind = null;
            if (s == Surface.Dam)
            {
                kind = "Dam";
                multiplier = _settings.WallStaminaMultiplier;
            }
            else if (piece.Name.Length > 1 && piece.Name[0] == 'B' && char.IsDigit(piece.Name[1])
                && (s == Surface.Concrete || s == Surface.Stone || s == Surface.Brick || s == Surface.Curtain || s == Surface.Rock))
            {
                kind = "Facade";
                multiplier = _settings.FacadeStaminaMultiplier;
            }
            // A multiplier of 1 needs no modifier, so the kind is dropped and the colliders stay
            // on the piece. Dam wins over the name test; B12 counts as a building, Bridge does
            // not.
            return Mathf.Approximately(multiplier, 1f) ? null : kind;
        }

        /// <summary>The profile (z, y) swept along x from XMin to XMax, with both ends capped.</summary>
        static void Extrude(MeshBuilder mb, int slot, Extrusion e, Color32 tint)
        {
            List<Vector2> pr = e.Profile;
            if (pr.Count < 3) return;
            // Profile x becomes world z and profile y stays world y; the area's sign gives the
            // winding, so normals come out outward either way.
            float turn = Area(pr) >= 0f ? 1f : -1f;
            for (int i = 0; i < pr.Count; i++)
            {
                Vector2 p = pr[i], q = pr[(i + 1) % pr.Count];
                // For an edge of step (dz, dy) the normal is (0, -dz, dy) times turn: on the
                // counter-clockwise square (0,0), (1,0), (1,1), (0,1) the first edge gives (0, -1,
                // 0), facing down, away from the square.
                var outward = new Vector3(0f, -(q.x - p.x), q.y - p.y) * turn;
                mb.Face(slot, new Vector3(e.XMin, p.y, p.x), new Vector3(e.XMax, p.y, p.x),
                    new Vector3(e.XMax, q.y, q.x), new Vector3(e.XMin, q.y, q.x), outward, tint);
            }
            List<int> tris = Triangulate(pr);
            foreach (float x in new[] { e.XMin, e.XMax })
            {
                // Caps face -x at XMin and +x at XMax; each triangle goes through Face with its
                // last corner given twice.
                var outward = new Vector3(x == e.XMin ? -1f : 1f, 0f, 0f);
                for (int t = 0; t + 2 < tris.Count; t += 3)
                {
                    Vector3 a = new Vector3(x, pr[tris[t]].y, pr[tris[t]].x);
                    Vector3 b = new Vector3(x, pr[tris[t + 1]].y, pr[tris[t + 1]].x);
                    Vector3 c = new Vector3(x, pr[tris[t + 2]].y, pr[tris[t + 2]].x);
                    mb.Face(slot, a, b, c, c, outward, tint);
                }
            }
        }

        static float Area(List<Vector2> pr)
        {
            float a = 0f;
            for (int i = 0; i < pr.Count; i++)
            {
                Vector2 p = pr[i], q = pr[(i + 1) % pr.Count];
                // Shoelace sum: positive when the profile runs counter-clockwise; the unit square
                // above gives 1.
                a += p.x * q.y - q.x * p.y;
            }
            return a * 0.5f;
        }

        /// <summary>Ear clipping of a simple polygon: index triples, each turning the polygon's way.</summary>
        static List<int> Triangulate(List<Vector2> pr)
        {
            var idx = new List<int>();
            for (int i = 0; i < pr.Count; i++) idx.Add(i);
            // Reversing a clockwise profile means the loop always works counter-clockwise, so
            // every triangle it returns is counter-clockwise whatever the profile's winding.
            if (Area(pr) < 0f) idx.Reverse();
            var tris = new List<int>();
            bool clipped = true;
            // The loop also ends after a pass that clips nothing, which stops it spinning on a
            // ring with no ear left.
            while (idx.Count > 3 && clipped)
            {
                clipped = false;
                for (int i = 0; i < idx.Count; i++)
                {
                    int ia = idx[(i + idx.Count - 1) % idx.Count], ib = idx[i], ic = idx[(i + 1) % idx.Count];
                    Vector2 a = pr[ia], b = pr[ib], c = pr[ic];
                    // A corner that turns right or runs straight is no ear.
                    if (Cross(b - a, c - b) <= 0f) continue;
                    bool inside = false;
                    foreach (int k in idx)
                    {
                        if (k == ia || k == ib || k == ic) continue;
                        Vector2 p = pr[k];
                        // Points on an edge count as inside, so a vertex touching the candidate
                        // triangle also blocks it.
                        if (Cross(b - a, p - a) >= 0f && Cross(c - b, p - b) >= 0f && Cross(a - c, p - c) >= 0f)
                        {
                            inside = true;
                            break;
                        }
                    }
                    if (inside) continue;
                    tris.Add(ia); tris.Add(ib); tris.Add(ic);
                    // Removing index i drops the ear tip ib, and breaking restarts the scan over
                    // the shorter ring.
                    idx.RemoveAt(i);
                    clipped = true;
                    break;
                }
            }
            if (idx.Count == 3) tris.AddRange(idx);
            return tris;
        }

        static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        static void Add(Hash.Running h, Piece piece)
        {
            h.Add(piece.Name);
            foreach (Block b in piece.Blocks)
            {
                Add(h, b.Center); Add(h, b.Size);
                Add(h, b.Rotation.x); Add(h, b.Rotation.y); Add(h, b.Rotation.z); Add(h, b.Rotation.w);
                // Collider and Visible pack into two bits: a visible block with a collider adds 3.
                h.Add((int)b.Surface); h.Add((b.Collider ? 1 : 0) | (b.Visible ? 2 : 0));
                Add(h, b.Tint);
            }
            foreach (Extrusion e in piece.Extrusions)
            {
                foreach (Vector2 p in e.Profile) { Add(h, p.x); Add(h, p.y); }
                Add(h, e.XMin); Add(h, e.XMax);
                h.Add((int)e.Surface);
                Add(h, piece.Tint);
            }
            foreach (Panel p in piece.Panels)
            {
                Add(h, p.A); Add(h, p.B); Add(h, p.C); Add(h, p.D);
                h.Add((int)p.Surface); h.Add(p.Collider ? 1 : 0);
                Add(h, p.Tint);
            }
        }

        // Millimetres, so that the last bits of a float do not change the hash.
        static void Add(Hash.Running h, float v) => h.Add(Mathf.RoundToInt(v * 1000f));

        static void Add(Hash.Running h, Vector3 v)
        {
            Add(h, v.x); Add(h, v.y); Add(h, v.z);
        }

        /// <summary>
        /// Packs r into the lowest byte and a into the highest: (255, 0, 0, 255) gives 0xFF0000FF;
        /// the shifts bind before the ors.
        /// </summary>
        static void Add(Hash.Running h, Color32 c) => h.Add(c.r | c.g << 8 | c.b << 16 | c.a << 24);
    }
}
