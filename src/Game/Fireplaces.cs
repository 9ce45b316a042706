/*
 * Builds the city's fireplaces from the layout, each one a collider, a cloned campfire flame, a
 * point light, a crackle loop and a FireplaceFire holding the tuning. FindSource runs once per
 * build and picks a campfire to copy, preferring the one named exactly Campfire. It reads that
 * campfire's particles, loop clip, cook time and cold emitter into a Source. Source keeps its
 * defaults for anything not found, so fireplaces still get light and warmth. Strip clears the
 * cloned flames of behaviours, colliders, audio, lights and network views, so only the particles
 * remain.
 */
using System.Collections.Generic;
using System.Linq;
using LostCity.Gen;
using Photon.Pun;
using UnityEngine;
using ECharacter = global::Character;

namespace LostCity.Game
{
    /// <summary>
    /// The city's fireplaces, dressed from the game's campfire found at build time: its fire particles
    /// and flame loop are cloned into every fireplace, and its warmth emitter gives the warmth and radius.
    /// The warmth itself is applied by FireplaceFire.
    /// </summary>
    public static class Fireplaces
    {
        public const float DefaultRadius = 4.5f;
        public const float FlameScale = 0.95f;
        public const float LightIntensity = 1.5f;
        public const float DefaultWarmth = 0.04f;

        public static int Build(CityLayout layout, Transform root, int layer, List<string> report)
        {
            // An empty layout skips the campfire search and creates no holder object.
            if (layout.Fireplaces.Count == 0) { report.Add("fireplaces: none"); return 0; }

            Source src = FindSource(report);
            var holder = new GameObject("Fireplaces");
            holder.transform.SetParent(root, false);
            int i = 0;

            foreach (var fp in layout.Fireplaces)
            {
                // Because i is incremented here, the name is 0-based but every later use of i is
                // 1-based: the first fire is Fireplace_000 with Seed 1.37 and random seed 7919.
                var go = new GameObject($"Fireplace_{i++:000}") { layer = layer };
                go.transform.SetParent(holder.transform, false);
                go.transform.localPosition = fp.Position;
                go.transform.localRotation = Quaternion.LookRotation(fp.Facing, Vector3.up);

                float h = 1.32f;
                var col = go.AddComponent<BoxCollider>();
                col.center = new Vector3(0f, h * 0.5f, 0.02f);
                col.size = new Vector3(1.69f, h, 0.69f);   // the piece's own blocker

                GameObject flames = null;
                if (src.Fire != null)
                {
                    flames = Object.Instantiate(src.Fire, go.transform, false);
                    flames.name = "Flames";
                    Strip(flames);
                    flames.transform.localPosition = Vector3.zero;
                    // The world rotation is copied from the source so the flames keep the
                    // campfire's orientation whatever the fireplace faces.
                    flames.transform.rotation = src.Fire.transform.rotation;
                    flames.transform.localScale = Vector3.one * FlameScale;
                    // The source particles may be inactive, since inactive campfires are searched
                    // too, and the clone inherits that state.
                    flames.SetActive(true);
                    foreach (var p in flames.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        var m = p.main;
                        // With Hierarchy scaling the particles follow FlameScale on the parent.
                        m.scalingMode = ParticleSystemScalingMode.Hierarchy;
                        p.Play(false);
                    }
                }

                var glow = new GameObject("Glow");
                glow.transform.SetParent(go.transform, false);
                glow.transform.localPosition = new Vector3(0f, 0.6f, 0.9f);
                var light = glow.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.56f, 0.24f);
                light.range = 8f;
                light.intensity = LightIntensity;
                light.shadows = LightShadows.None;

                AudioSource loop = null;
                if (src.Loop != null)
                {
                    loop = StrikeAudio.Source(go, src.Loop, src.LoopVolume, true, LightIntensity, 16f, 0f);
                    loop.loop = true;
                    // The start offset comes from a fixed seed per fireplace, so nearby fires
                    // don't crackle in step, and it is the same on every build; the length minus
                    // 0.1 keeps it inside the clip.
                    loop.time = (float)(new System.Random(i * 7919).NextDouble() *
                                        Mathf.Max(0f, src.Loop.length - 0.1f));
                }

                var source = go.AddComponent<FireplaceFire>();
                source.Flames = flames;
                source.Light = light;
                source.Crackle = loop;
                source.CookTime = src.CookTime;
                source.Warmth = src.Warmth;
                source.Radius = src.Radius;
                source.Seed = i * 1.37f;
            }

            report.Add($"fireplaces: {layout.Fireplaces.Count} fires (flames, crackle and cook time from {src.Name}; " +
                       $"warmth {src.Warmth:0.###} cold per second within {src.Radius:0.#})");
            // The count is the layout's, whether or not flames or sound were found.
            return layout.Fireplaces.Count;
        }

        static Source FindSource(List<string> report)
        {
            var s = new Source();
            Campfire[] all = Object.FindObjectsByType<Campfire>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            // OrderBy is stable, so among the campfires with particles the exact name Campfire
            // wins and the rest keep the order in which they were found.
            Campfire cf = all.Where(f => f != null && f.fireParticles != null)
                             .OrderBy(f => f.name == "Campfire" ? 0 : 1).FirstOrDefault();
            if (cf == null)
            {
                report.Add($"fireplaces: no campfire with fire particles among {all.Length}: light and warmth only");
                return s;
            }

            s.Name = Path(cf.transform);
            s.Fire = cf.fireParticles.gameObject;
            // A cook time of 0.5 or less falls back to 5 seconds.
            s.CookTime = cf.cookTime > 0.5f ? cf.cookTime : 5f;
            if (cf.loop != null && cf.loop.clip != null)
            {
                s.Loop = cf.loop.clip;
                s.LoopVolume = Mathf.Clamp(cf.loop.volume, 0.15f, 0.8f);
            }

            var emitters = new List<string>();
            foreach (var e in cf.GetComponentsInChildren<StatusEmitter>(true))
            {
                emitters.Add($"{e.name}: {e.statusType} {e.amount:0.###} r {e.radius:0.#}");
                // Only cold emitters with a negative amount, which warm, are used, and if there
                // are several the last one wins; amount -0.05 with radius 3 and fade 1 gives
                // warmth 0.05 and radius 4.5.
                if (e.statusType == CharacterAfflictions.STATUSTYPE.Cold && e.amount < 0f)
                {
                    s.Warmth = Mathf.Clamp(-e.amount, 0.01f, 0.2f);
                    s.Radius = Mathf.Clamp(e.radius + e.outerFade + 0.5f, 2.5f, 8f);
                }
            }
            // Lights are listed only for the report; the fireplaces make their own light.
            var lights = cf.GetComponentsInChildren<Light>(true).Select(l =>
                $"{l.name} {l.type} {l.intensity:0.##} r {l.range:0.#} {l.color}");
            report.Add(
                $"fireplaces: campfire {s.Name}: particles '{s.Fire.name}' ({s.Fire.GetComponentsInChildren<ParticleSystem>(true).Length} systems), " +
                $"loop '{(s.Loop != null ? s.Loop.name : "-")}' vol {s.LoopVolume:0.##}, cook {s.CookTime:0.#} s; " +
                $"emitters: {(emitters.Count > 0 ? string.Join("; ", emitters) : "none")}; " +
                $"lights: {string.Join("; ", lights)}");
            return s;
        }

        static void Strip(GameObject go)
        {
            // DestroyImmediate removes the components at once, so the copied campfire logic never
            // runs on the clone before Play is called.
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null) Object.DestroyImmediate(mb);
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
            foreach (var s in go.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(s);
            foreach (var l in go.GetComponentsInChildren<Light>(true)) Object.DestroyImmediate(l);
            foreach (var v in go.GetComponentsInChildren<PhotonView>(true)) Object.DestroyImmediate(v);
        }

        static string Path(Transform t)
        {
            string p = t.name;
            // Parent names stop being prepended once the path reaches 160 characters.
            for (Transform q = t.parent; q != null && p.Length < 160; q = q.parent) p = q.name + "/" + p;
            return p;
        }

        /// <summary>
        /// These defaults are what Build uses when no campfire is found.
        /// </summary>
        sealed class Source
        {
            public GameObject Fire;
            public AudioClip Loop;
            public float LoopVolume = 0.5f;
            public float CookTime = 5f;
            public float Warmth = DefaultWarmth;
            public float Radius = DefaultRadius;
            public string Name = "none";
        }
    }
}
