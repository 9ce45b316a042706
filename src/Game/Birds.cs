/*
 * Flocks of birds circling high over the city, for life in the sky. The seed decides how many
 * flocks there are, where they circle and how each bird flies, so every player sees the same
 * sky. A bird is a small body with two flapping wings in the city's grime material; a flock shows
 * only while the camera is within sight of it, unless DevShow forces every flock visible.
 */
using System.Collections.Generic;
using LostCity.Core;
using LostCity.Gen;
using UnityEngine;

namespace LostCity.Game
{
    /// <summary>
    /// Build draws every flock and bird from one seeded generator, makes each flock an object at
    /// its centre with a Flock component, and hands that component each bird with its own radius,
    /// height, phase and flap rate. After that, Flock.Update alone moves the birds, working each
    /// pose out afresh from Time.time.
    /// </summary>
    public static class Birds
    {
        /// <summary>Forces every flock visible wherever the camera is (screenshots).</summary>
        public static bool DevShow;

        /// <summary>The flock centres of the last city, in the city's own space.</summary>
        public static readonly List<Vector3> Centers = new List<Vector3>();

        const float SightDistance = 260f;

        static Mesh _body, _leftWing, _rightWing;

        public static int Build(CityLayout layout, Transform root, MaterialLibrary materials, ulong seed, List<string> report)
        {
            Centers.Clear();
            // The draws below come in a fixed order; adding or moving one changes every later
            // flock for the same seed.
            var rng = Rng.For(seed, "birds");
            float top = layout.Water != null ? layout.Water.Level : 0f;
            // Top is the higher of the water level and the highest route node: water at 4 and a
            // node at 31 give 31, so centres sit 41 to 56 up.
            foreach (Vector3 node in layout.RouteNodes) top = Mathf.Max(top, node.y);
            Meshes();
            Material material = materials.For(Surface.Grime);

            var holder = new GameObject("Birds");
            holder.transform.SetParent(root, false);
            int flocks = rng.Range(2, 5), birds = 0;
            for (int f = 0; f < flocks; f++)
            {
                // Each x bound is scaled toward zero, not toward the range's middle: XMin -50 and
                // XMax 80 give -35 to 56.
                var centre = new Vector3(rng.Range(layout.XMin * 0.7f, layout.XMax * 0.7f), top + rng.Range(10f, 25f),
                    rng.Range(layout.ZStart, layout.WallZ));
                Centers.Add(centre);
                var go = new GameObject($"Flock_{f}");
                go.transform.SetParent(holder.transform, false);
                go.transform.localPosition = centre;
                var flock = go.AddComponent<Flock>();
                // The sign sets the direction round the circle; the size is the bird's speed along
                // it in metres a second.
                flock.Speed = rng.Range(7f, 11f) * (rng.Chance(0.5f) ? 1f : -1f);
                int n = rng.Range(6, 13);
                for (int i = 0; i < n; i++)
                {
                    var bird = new GameObject($"Bird_{i:00}");
                    bird.transform.SetParent(go.transform, false);
                    bird.AddComponent<MeshFilter>().sharedMesh = _body;
                    bird.AddComponent<MeshRenderer>().sharedMaterial = material;
                    var left = Wing(bird.transform, _leftWing, material);
                    var right = Wing(bird.transform, _rightWing, material);
                    flock.Add(bird.transform, left, right, rng.Range(9f, 30f), rng.Range(-4f, 4f),
                        rng.Range(0f, Mathf.PI * 2f), rng.Range(7f, 10f));
                    birds++;
                }
            }
            // The reported range is that of the centres; birds sit up to 4 m off it and bob 1.5 m
            // more.
            report.Add($"birds: {flocks} flocks, {birds} birds, circling {top:F0} to {top + 25f:F0} up");
            return birds;
        }

        static Transform Wing(Transform bird, Mesh mesh, Material material)
        {
            var wing = new GameObject("Wing");
            wing.transform.SetParent(bird, false);
            wing.AddComponent<MeshFilter>().sharedMesh = mesh;
            wing.AddComponent<MeshRenderer>().sharedMaterial = material;
            return wing.transform;
        }

        static void Meshes()
        {
            // The meshes live in static fields, so every later city reuses the ones built here.
            if (_body != null) return;
            var dark = new Color32(40, 38, 36, 255);
            var body = new MeshBuilder();
            body.Box(0, Vector3.zero, new Vector3(0.12f, 0.1f, 0.45f), dark);
            _body = body.ToMesh("LostCity_BirdBody", 1);
            _leftWing = WingMesh(-1f, dark);
            _rightWing = WingMesh(1f, dark);
        }

        // A thin swept wing reaching out along side, seen from above and below.
        static Mesh WingMesh(float side, Color32 color)
        {
            var mb = new MeshBuilder();
            // The wing root runs along x = 0 from z 0.12 to -0.12 and the tip reaches 0.55 out on
            // the side given, so -1 and 1 give mirrored wings.
            Vector3 a = new Vector3(0f, 0f, 0.12f), b = new Vector3(side * 0.55f, 0f, -0.05f);
            Vector3 c = new Vector3(side * 0.5f, 0f, -0.2f), d = new Vector3(0f, 0f, -0.12f);
            mb.Face(0, a, b, c, d, Vector3.up, color);
            mb.Face(0, a, b, c, d, Vector3.down, color);
            Mesh mesh = mb.ToMesh(side < 0f ? "LostCity_BirdWingL" : "LostCity_BirdWingR", 1);
            return mesh;
        }

        /// <summary>Flies its birds round the flock's centre and flaps their wings.</summary>
        public sealed class Flock : MonoBehaviour
        {
            public float Speed;
            readonly List<(Transform bird, Transform left, Transform right, float radius, float height, float phase, float flap)> _birds =
                new List<(Transform, Transform, Transform, float, float, float, float)>();
            readonly List<Renderer> _renderers = new List<Renderer>();
            /// <summary>
            /// Starts true because the renderers start enabled, so the first Update hides a flock
            /// already out of sight.
            /// </summary>
            bool _shown = true;

            public void Add(Transform bird, Transform left, Transform right, float radius, float height, float phase, float flap)
            {
                _birds.Add((bird, left, right, radius, height, phase, flap));
                _renderers.AddRange(bird.GetComponentsInChildren<Renderer>(true));
            }

            void Update()
            {
                Camera cam = Camera.main;
                bool show = DevShow || (cam != null
                    && (cam.transform.position - transform.position).sqrMagnitude < SightDistance * SightDistance);
                if (show != _shown)
                {
                    foreach (Renderer r in _renderers) r.enabled = show;
                    _shown = show;
                }
                // Hidden flocks skip the work; since each pose follows from Time.time alone, a
                // flock shown again takes up its right place at once.
                if (!show) return;

                float t = Time.time;
                foreach (var b in _birds)
                {
                    // Dividing by the radius gives every bird the same speed along its own circle:
                    // Speed 9 on radius 18 is 0.5 radians a second, a lap in about 12.6 s.
                    float angle = b.phase + t * Speed / b.radius;
                    float bob = Mathf.Sin(t * 0.7f + b.phase) * 1.5f;
                    b.bird.localPosition = new Vector3(Mathf.Cos(angle) * b.radius, b.height + bob, Mathf.Sin(angle) * b.radius);
                    // (-sin, cos) is the derivative of the circle's (cos, sin), the way of travel
                    // for positive Speed; the sign turns it round for the other direction.
                    var along = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * Mathf.Sign(Speed);
                    b.bird.localRotation = Quaternion.LookRotation(along, Vector3.up) * Quaternion.Euler(0f, 0f, 18f * Mathf.Sign(Speed));
                    float beat = Mathf.Sin(t * b.flap + b.phase) * 35f;
                    // Opposite angles on the two wings make them beat as a mirrored pair, each
                    // swinging up to 35 degrees.
                    b.left.localRotation = Quaternion.Euler(0f, 0f, -beat);
                    b.right.localRotation = Quaternion.Euler(0f, 0f, beat);
                }
            }
        }
    }
}
