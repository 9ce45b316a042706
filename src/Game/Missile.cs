/*
 * Launches and flies one missile per call and ends it in a burst. Launch builds a copy of a shared
 * template, picks the incoming line with ChooseLine and Clearance, and places the missile so that
 * at Speed it reaches the aim point exactly at the impact time. Each frame, Update moves the aim
 * toward the target and recomputes the position from it. The missile stays hidden until it is
 * inside the stretch of line found to be free. Explode applies the damage to the local character
 * only when MissileStrikes.UnderCover is false, then hands the visuals to Blast. Blast copies the
 * game's dynamite explosion once its unwanted components are removed, and adds a bang, a fading
 * flash and a camera shake.
 */
using BepInEx;
using HarmonyLib;
using LostCity.Core;
using LostCity.Game;
using LostCity.Gen;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace LostCity.Game
{
    /// <summary>
    /// A missile that flies a straight line at one character and bursts at the impact time,
    /// hurting the target only when it is not under cover.
    /// </summary>
    public sealed class Missile : MonoBehaviour
    {
        /// <summary>
        /// Metres per second. The start distance, the moment the missile appears and the flight
        /// sound offset are all derived from this value and the remaining time.
        /// </summary>
        public const float Speed = 80f;
        /// <summary>
        /// The longest line Clearance measures, and the clear length an open-air line needs to win
        /// outright.
        /// </summary>
        private const float Reach = 260f;

        /// <summary>
        /// impact is a Time.time moment and flight is a duration in seconds. Returns null when the
        /// city or the target is missing.
        /// </summary>
        public static Missile Launch(CityState city, Character target, float impact, float flight,
            int seed, float damage, CharacterAfflictions.STATUSTYPE status)
        {
            if (city == null || target == null) return null;
            // The template is inactive, so this copy stays inactive and runs no Update until every
            // field below is set and SetActive(true) is called.
            var go = Instantiate(Template(city));
            go.name = "LostCity_Missile_" + target.name;
            var m = go.AddComponent<Missile>();
            m._city = city; m._target = target; m._impact = impact; m._flight = flight;
            m._damage = damage; m._status = status;
            // The line is chosen in the city frame and returned in world space. The clear length
            // comes back through _clear.
            m._dir = ChooseLine(city, target, seed, out m._clear);
            m._aim = m.AimPoint();
            // Starts the missile back along the line by the distance it still has to fly. With the
            // impact 2 s away it starts 160 m from the aim.
            m._last = m._aim - m._dir * (Speed * Mathf.Max(0, impact - Time.time));
            go.transform.SetPositionAndRotation(m._last, Quaternion.LookRotation(m._dir));
            m._flame = go.transform.Find("Flame");
            m._light = go.GetComponentInChildren<Light>(true);
            m._trail = go.GetComponentInChildren<TrailRenderer>(true);
            m._parts = go.GetComponentsInChildren<MeshRenderer>(true);
            // Hidden at first. Update shows the missile once it is within _clear of the aim.
            m.Show(false);
            go.SetActive(true);
            // Clears any points the trail may have picked up while being placed.
            if (m._trail != null) m._trail.Clear();
            m._roar = StrikeAudio.Source(go, StrikeAudio.Flight(flight), 1f, true, 30, 600, 0.5f);
            // Start the flight sound as far in as the missile already is.
            m._roar.time = Mathf.Clamp(flight - (impact - Time.time), 0, flight - 0.05f);
            // Example: for a 4 s flight with the impact 1.5 s away, the sound starts 2.5 s in. A
            // launch after the impact time is clamped to flight - 0.05.
            m._roar.Play();
            return m;
        }

        /// <summary>Where it comes in from. Under a shelter the lines over the nearest walls
        /// are tried first; in the open a spread of lines around the target. The first line
        /// that is clear far enough wins, otherwise the clearest one.</summary>
        private static Vector3 ChooseLine(CityState s, Character c, int seed, out float clear)
        {
            // A per-strike generator built from the seed. It supplies the yaw jitter for the
            // shelter lines and the spread for the open lines.
            var rng = new Rng((uint)seed * 0x9E3779B97F4A7C15UL + 17, 0x5851F42D4C957F2DUL);
            var rot = s.Frame.Rotation;
            var loc = s.ToLocal(c.Center);
            // Zero or more means the target stands inside that shelter box, and the lines come in
            // over its walls.
            int si = MissileStrikes.ShelterIndex(s, loc);
            var cand = new List<Vector3>();
            if (si >= 0)
            {
                var box = s.Layout.Shelters[si];
                // The distance from the target to each of the four walls, paired with the wall's
                // outward direction.
                var near = new List<(float, Vector3)>
                {
                    (loc.x - box.Min.x, Vector3.left), (box.Max.x - loc.x, Vector3.right),
                    (loc.z - box.Min.z, Vector3.back), (box.Max.z - loc.z, Vector3.forward),
                };
                // Nearest wall first.
                foreach (var (gap, wall) in near.OrderBy(q => q.Item1))
                {
                    // Four elevations per wall, steepest first, so each shelter search has 16
                    // candidates. The direction flown is away from the wall, so the missile comes
                    // in over it.
                    foreach (int deg in new[] { 82, 74, 64, 52 })
                    {
                        float yaw = rng.Range(-15, 15);
                        var d = Quaternion.Euler(0, yaw, 0) * -wall;
                        // A unit vector: the horizontal part is scaled by cos and the downward
                        // part by sin of the elevation.
                        cand.Add(d * Mathf.Cos(deg * Mathf.Deg2Rad) + Vector3.down * Mathf.Sin(deg * Mathf.Deg2Rad));
                    }
                }
            }
            else
            {
                // A random starting yaw for the 12 open-air lines.
                float yaw0 = rng.Range(0, 360);
                for (int i = 0; i < 12; i++)
                {
                    // The elevations run from 40° to 80° as i goes from 0 to 11, each jittered by
                    // up to 4°.
                    float deg = Mathf.Lerp(40, 80, i / 11f) + rng.Range(-4, 4);
                    // Each step turns the yaw by 137.5°, so neighbouring candidates point well
                    // apart around the target.
                    var d = Quaternion.Euler(0, yaw0 + i * 137.5f, 0) * Vector3.forward;
                    cand.Add(d * Mathf.Cos(deg * Mathf.Deg2Rad) + Vector3.down * Mathf.Sin(deg * Mathf.Deg2Rad));
                }
            }
            // Inside a shelter, 60 m of clear line is enough. In the open the whole Reach must be
            // clear.
            float best = -1, need = si >= 0 ? 60 : Reach;
            // The fallback when no candidate beats -1, which cannot happen because Clearance
            // returns at least 0.
            var pick = rot * cand[0];
            foreach (var cdir in cand)
            {
                // Inside a shelter the test starts from the point where the line leaves the box,
                // otherwise from the target itself.
                var from = s.Frame.ToWorld(si >= 0 ? MissileStrikes.Exit(s, loc, cdir) : loc);
                var d = rot * cdir;
                // Casts back up the incoming line from 1.5 m along it, then adds those 1.5 m back
                // so the result counts from the start point.
                float hit = Clearance(s, from - d * 1.5f, -d, si) + 1.5f;
                if (hit >= need) { clear = hit; return d; }
                if (hit > best) { best = hit; pick = d; }
            }
            // Under a shelter with no usable line: come straight down.
            if (si >= 0 && best < 15)
            {
                var down = rot * Vector3.down;
                var from = s.Frame.ToWorld(MissileStrikes.Exit(s, loc, Vector3.down));
                clear = Clearance(s, from - down * 1.5f, -down, si) + 1.5f;
                return down;
            }
            clear = best;
            return pick;
        }

        /// <summary>
        /// Returns the distance to the nearest blocking hit, or Reach when nothing is hit.
        /// </summary>
        private static float Clearance(CityState s, Vector3 p, Vector3 dir, int box)
        {
            // RaycastNonAlloc does not sort its hits, so the loop below keeps the smallest
            // distance.
            int n = Physics.RaycastNonAlloc(p, dir, Hits, Reach, Mask, QueryTriggerInteraction.Ignore);
            float dist = Reach;
            for (int i = 0; i < n; i++)
            {
                if (Hits[i].distance >= dist) continue;
                if (box >= 0)
                {
                    var b = s.Layout.Shelters[box];
                    var le = s.ToLocal(Hits[i].point);
                    // Hits within 2.5 m of the shelter box sideways, and below 3 m above its top,
                    // are ignored. This stops the shelter's own walls and roof from blocking its
                    // lines.
                    if (le.x > b.Min.x - 2.5f && le.x < b.Max.x + 2.5f && le.z > b.Min.z - 2.5f
                        && le.z < b.Max.z + 2.5f && le.y < b.Max.y + 3)
                        continue;
                }
                dist = Hits[i].distance;
            }
            return dist;
        }

        /// <summary>
        /// Toggles the body, the glow and the smoke together.
        /// </summary>
        private void Show(bool on)
        {
            _shown = on;
            foreach (var r in _parts) r.enabled = on;
            if (_light != null) _light.enabled = on;
            if (_trail != null)
            {
                // Clearing on show keeps the smoke from drawing a streak over the hidden part of
                // the flight.
                if (on) _trail.Clear();
                _trail.emitting = on;
            }
        }

        /// <summary>
        /// Falls back to the last aim once the target has been destroyed.
        /// </summary>
        private Vector3 AimPoint()
        {
            if (_target == null) return _aim;
            var le = _city.ToLocal(_target.Center);
            var rot = Quaternion.Inverse(_city.Frame.Rotation) * _dir;
            // Inside a shelter the aim moves to where the fixed line leaves the box, so the burst
            // lands on the building.
            if (MissileStrikes.ShelterIndex(_city, le) >= 0) le = MissileStrikes.Exit(_city, le, rot);
            else
            {
                var w = _city.Layout.Water;
                // The water's Min.y and Max.y bound the local z. A target under the surface is
                // aimed at 0.2 m above it.
                if (w != null && le.y < w.Level + 0.2f && le.x > w.Min.x && le.x < w.Max.x && le.z > w.Min.y && le.z < w.Max.y)
                    le.y = w.Level + 0.2f;
            }
            return _city.Frame.ToWorld(le);
        }

        private void Update()
        {
            // Set by Explode, so the missile cannot explode twice in the frames before it is
            // destroyed.
            if (_done) return;
            float eta = _impact - Time.time;
            // Follows a moving target over about 0.18 s. The direction never changes; only the
            // line slides with the aim.
            _aim = Vector3.SmoothDamp(_aim, AimPoint(), ref _aimVel, 0.18f);
            var pos = _aim - _dir * (Speed * Mathf.Max(0, eta));
            // Sweeps the ground covered since the last frame. Hits more than 25 m from the aim are
            // ignored, so the missile passes through them.
            if (Physics.Linecast(_last, pos, out var hit, Mask, QueryTriggerInteraction.Ignore)
                && Vector3.Distance(hit.point, _aim) < 25f)
            { Explode(hit.point, hit.normal); return; }
            transform.SetPositionAndRotation(pos, Quaternion.LookRotation(_dir));
            _last = pos;
            // Example: with _clear 60 the missile appears 59 m out, about 0.74 s before impact, so
            // it never shows inside what blocks the line.
            if (!_shown && Speed * Mathf.Max(0, eta) < _clear - 1f) Show(true);
            if (_flame != null)
            {
                // Perlin noise keeps the flame length near 0.85–1.15 and the light near 2.2–3.4,
                // flickering smoothly.
                float j = 0.85f + 0.30f * Mathf.PerlinNoise(Time.time * 23f, 0.3f);
                _flame.localScale = new Vector3(1, 1, j);
            }
            if (_light != null)
                _light.intensity = 2.2f + 1.2f * Mathf.PerlinNoise(Time.time * 17f, 0.7f);
            // Reaching the impact time with no contact bursts at the aim, facing back up the line.
            if (eta <= 0) Explode(pos, -_dir);
        }

        private void Explode(Vector3 at, Vector3 normal)
        {
            _done = true;
            var t = _target;
            bool covered = t != null && MissileStrikes.UnderCover(_city, t);
            bool hurt = false;
            // Damage is applied only on the client that owns the character, and only to a living
            // target in the open.
            if (t != null && t.IsLocal && !t.data.dead && !covered)
            {
                t.refs.afflictions.AddStatus(_status, _damage, false, true, true, false, false);
                hurt = true;
            }
            // The note records the cover state, any damage, the burst's distance from the target
            // and the timing error in ms.
            MissileStrikes.Note("missile at " + (t != null ? t.characterName : "?") + ": "
                + (covered ? "under cover, hit the building" : "in the open")
                + $"{(hurt ? $", {_damage:F2} {_status}" : "")}, {Vector3.Distance(at, t != null ? t.Center : at):F1} from the scout, "
                + $"{(Time.time - _impact) * 1000:F0} ms off the impact time");
            Blast.Spawn(at, normal, t);
            if (_trail != null)
            {
                // The trail is detached so the smoke outlives the missile for its own fade time
                // plus 0.2 s.
                _trail.transform.SetParent(null, true);
                _trail.emitting = false;
                Destroy(_trail.gameObject, _trail.time + 0.2f);
            }
            Destroy(gameObject);
        }

        /// <summary>
        /// Built on each read from the three named layers. It is shared by the linecast, the
        /// clearance rays and anything else in the assembly.
        /// </summary>
        internal static int Mask => LayerMask.GetMask("Terrain", "Map", "Default");
        /// <summary>
        /// One buffer shared by every Clearance call. Hits beyond 32 are not seen.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];

        // --- the flying body ----------------------------------------------------

        /// <summary>Builds the shared missile template once: body with fins, flame, glow
        /// and a grey smoke trail.</summary>
        private static GameObject Template(CityState city)
        {
            // Built only once. Reset clears it so the next launch builds it again.
            if (_template != null) return _template;
            var go = new GameObject("LostCity_MissileTemplate");
            go.SetActive(false);
            // An inactive, persistent object: never drawn, kept across scene loads, used only as a
            // source to copy.
            DontDestroyOnLoad(go);
            const int n = 12;
            var casing = new Color32(96, 104, 78, 255);
            var dark = new Color32(60, 64, 52, 255);
            // Body radius in metres. The nose ring, the nozzle and the flame are sized as
            // fractions of it.
            const float R = 0.24f;

            // The nose points along +z, the tail along -z, so LookRotation(dir) flies it
            // nose first.
            var body = new MeshBuilder();
            // Point i of an n-sided ring of radius x at depth z. i = n wraps round to i = 0.
            Vector3 Ring(float z, float x, int i)
                => new(Mathf.Cos(i * Mathf.PI * 2 / n) * x, Mathf.Sin(i * Mathf.PI * 2 / n) * x, z);
            void Band(int slot, float z0, float r0, float z1, float r1, Color32 col)
            {
                for (int i = 0; i < n; i++)
                    body.Quad(slot, Ring(z0, r0, i + 1), Ring(z0, r0, i), Ring(z1, r1, i), Ring(z1, r1, i + 1), col);
            }
            // Slot 0 is the casing submesh and slot 1 the white bands. They line up with the two
            // sharedMaterials below.
            Band(0, -2.2f, R, 0.85f, R, casing);
            Band(1, 0.85f, R, 1.25f, R, Piece.White);
            Band(0, 1.25f, R, 1.75f, R * 0.45f, casing);
            Band(1, 1.75f, R * 0.45f, 2.2f, 0.001f, Piece.White);
            // The closed end: the nozzle ring and its cap.
            Band(0, -2.2f, R * 0.62f, -2.2f, R, dark);
            // A disc that closes the nozzle ring 5 cm inside the rear end.
            Band(0, -2.15f, 0.001f, -2.15f, R * 0.62f, dark);

            // The fins near the tail.
            for (int i = 0; i < 4; i++)
            {
                // Four fins at 45° steps of 90°, each with a larger tail fin and a smaller mid
                // fin.
                var rot = Quaternion.Euler(0, 0, 45 + i * 90f);
                body.Box(0, rot * new Vector3(0, 0.46f, -1.75f),
                    new Vector3(0.035f, 0.44f, 0.75f), rot, dark, false, false);
                body.Box(0, rot * new Vector3(0, 0.33f, 0.30f),
                    new Vector3(0.025f, 0.18f, 0.45f), rot, dark, false, false);
            }
            // Two submeshes, matching slots 0 and 1.
            var mesh = body.ToMesh("LostCity_Missile", 2);
            var bodyObj = new GameObject("Body");
            bodyObj.transform.SetParent(go.transform, false);
            bodyObj.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = bodyObj.AddComponent<MeshRenderer>();
            // Without a city material set, unlit white materials are made instead.
            var mat = city?.Materials != null ? city.Materials.For(Surface.Steel) : AlertPhone.Unlit(Texture2D.whiteTexture, false, 2000, "LostCity_MissileBody");
            var band = city?.Materials != null ? city.Materials.For(Surface.SignRed) : AlertPhone.Unlit(Texture2D.whiteTexture, false, 2000, "LostCity_MissileBand");
            mr.sharedMaterials = new[] { mat, band };

            // The flame off the tail.
            var flame = new MeshBuilder();
            var hot = new Color32(255, 236, 160, 255);
            for (int i = 0; i < 8; i++)
            {
                var a = new Vector3(Mathf.Cos(i * Mathf.PI / 4) * R * 0.6f, Mathf.Sin(i * Mathf.PI / 4) * R * 0.6f, 0);
                var b = new Vector3(Mathf.Cos((i + 1) * Mathf.PI / 4) * R * 0.6f, Mathf.Sin((i + 1) * Mathf.PI / 4) * R * 0.6f, 0);
                // Each quad's last two corners meet at the tip, so the eight pieces form a cone
                // 1.6 m long behind the nozzle.
                flame.Quad(0, a, b, new Vector3(0, 0, -1.6f), new Vector3(0, 0, -1.6f), hot);
            }
            var fObj = new GameObject("Flame");
            fObj.transform.SetParent(go.transform, false);
            fObj.transform.localPosition = new Vector3(0, 0, -2.2f);
            fObj.AddComponent<MeshFilter>().sharedMesh = flame.ToMesh("LostCity_MissileFlame", 1);
            var fr = fObj.AddComponent<MeshRenderer>();
            fr.sharedMaterial = AlertPhone.Unlit(Texture2D.whiteTexture, false, 3000 + 2, "LostCity_MissileFlame");
            fr.sharedMaterial.color = new Color(1f, 0.7f, 0.3f, 0.95f);
            fr.shadowCastingMode = ShadowCastingMode.Off;
            var lObj = new GameObject("Glow");
            lObj.transform.SetParent(go.transform, false);
            // The glow sits 1.2 m behind the nozzle, inside the flame.
            lObj.transform.localPosition = new Vector3(0, 0, -3.4f);
            var light = lObj.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.6f, 0.25f);
            light.range = 14;
            light.intensity = 3;
            light.shadows = LightShadows.None;

            // The smoke: grey, behind the rear.
            var tObj = new GameObject("Trail");
            tObj.transform.SetParent(go.transform, false);
            tObj.transform.localPosition = new Vector3(0, 0, -2.6f);
            var tr = tObj.AddComponent<TrailRenderer>();
            tr.time = 2.6f;
            tr.minVertexDistance = 1.2f;
            // Across the trail's life the width grows from 0.55 m to 4.2 m, while the colour fades
            // from warm to grey and the alpha from 0.9 to 0.
            tr.widthCurve = new AnimationCurve(new Keyframe(0, 0.55f), new Keyframe(0.3f, 1.6f), new Keyframe(1, 4.2f));
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.85f, 0.6f), 0), new GradientColorKey(new Color(0.82f, 0.82f, 0.84f), 0.08f),
                new GradientColorKey(new Color(0.62f, 0.62f, 0.66f), 1) }, new[] { new GradientAlphaKey(0.9f, 0), new GradientAlphaKey(0.55f, 0.35f), new GradientAlphaKey(0f, 1) });
            tr.colorGradient = g;
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            tr.sharedMaterial = new Material(shader) { name = "LostCity_MissileSmoke" };
            tr.shadowCastingMode = ShadowCastingMode.Off;
            tr.receiveShadows = false;
            tr.numCapVertices = 2;

            _template = go;
            return go;
        }

        /// <summary>
        /// Frees what Template made and drops the cached template.
        /// </summary>
        internal static void Reset()
        {
            if (_template != null)
            {
                foreach (var mf in _template.GetComponentsInChildren<MeshFilter>(true))
                    if (mf.sharedMesh != null) Destroy(mf.sharedMesh);
                // The flame's and the smoke's materials are made here; the body's belong to the city.
                foreach (var r in _template.GetComponentsInChildren<Renderer>(true))
                    if (r.name != "Body" && r.sharedMaterial != null) Destroy(r.sharedMaterial);
                // Missiles already flying are copies and are not affected.
                Destroy(_template);
            }
            _template = null;
        }

        /// <summary>
        /// _impact is a Time.time moment. _clear is the free length of the line in metres. _last is
        /// the previous frame's position for the linecast. _aimVel is the SmoothDamp state.
        /// </summary>
        private CityState _city;
        private Character _target;
        private float _impact, _flight, _damage, _clear;
        private CharacterAfflictions.STATUSTYPE _status;
        private Vector3 _dir, _aim, _aimVel, _last;
        private bool _done, _shown;
        private MeshRenderer[] _parts;
        private Transform _flame;
        private Light _light;
        private TrailRenderer _trail;
        private AudioSource _roar;
        private static GameObject _template;
    }

    // --- the charge's own sound and light -------------------------------------

    /// <summary>The burst: a stripped copy of the game's dynamite explosion, a bang,
    /// a fading flash and a camera shake.</summary>
    internal static class Blast
    {
        /// <summary>
        /// The factor the copied explosion is scaled up by.
        /// </summary>
        private const float Scale = 1.7f;

        public static void Spawn(Vector3 at, Vector3 normal, Character target)
        {
            // A near-zero normal would make LookRotation fail, so identity is used instead.
            var rot = normal.sqrMagnitude > 0.01f ? Quaternion.LookRotation(normal) : Quaternion.identity;

            // 1. The vanilla explosion, with colliders, joints, rigidbodies, its damage
            //    and the network object stripped off. Spawned inactive, scaled up, and released.
            var prefab = Vanilla();
            if (prefab != null)
            {
                var holder = new GameObject("LostCity_BlastHolder");
                // The explosion is created under an inactive holder, so none of its components
                // start before Strip has run.
                holder.SetActive(false);
                var inst = UnityEngine.Object.Instantiate(prefab, at + normal * 0.3f, rot, holder.transform);
                Strip(inst);
                inst.transform.localScale *= Scale;
                // Detaching moves the copy into the scene and activates it. The holder is no
                // longer needed.
                inst.transform.SetParent(null, true);
                UnityEngine.Object.Destroy(holder);
                UnityEngine.Object.Destroy(inst, 12);
            }

            // 2. The bang.
            var snd = new GameObject("LostCity_Boom");
            snd.transform.position = at;
            // The object carrying the sound also carries the flash and the fade, and is destroyed
            // after 3.6 s.
            StrikeAudio.Source(snd, StrikeAudio.Boom, 1, true, 25, 900, 0).Play();

            // 3. The flash: a warm point light that fades out.
            var lgo = new GameObject("Flash");
            var la = lgo.transform;
            la.SetParent(snd.transform, false);
            la.position = at + normal * 1.5f;
            var light = lgo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.62f, 0.3f);
            light.range = 38;
            light.intensity = 9;
            light.shadows = LightShadows.None;

            // Example of the fade: at 0.275 s the intensity is 9 × 0.5² = 2.25. The light is off
            // from 0.55 s.
            snd.AddComponent<Fade>().Light = light;
            UnityEngine.Object.Destroy(snd, 3.6f);

            // Shakes the camera when it is near the burst.
            if (GamefeelHandler.instance != null)
                GamefeelHandler.instance.AddPerlinShakeProximity(at, 26f, 0.7f, 15f, 70f);
        }

        /// <summary>Looks up the explosion and loads the sounds ahead of the first blast.</summary>
        public static void Preload(float flight)
        {
            // Running the search and loading the sounds early keeps the first blast from paying
            // that cost.
            Vanilla();
            _ = StrikeAudio.Boom;
            StrikeAudio.Flight(flight);
        }

        /// <summary>The explosion prefab of a loaded dynamite item, looked for once and then
        /// held; the item named "Dynamite" is preferred.</summary>
        /// <remarks>A miss is cached as well, so the search runs only once.</remarks>
        private static GameObject Vanilla()
        {
            // After the first call, a hit or a miss is returned straight away.
            if (_looked) return _vanilla;
            _looked = true;
            Dynamite found = null;
            foreach (var item in Resources.LoadAll<Item>("0_Items"))
            {
                var d = item != null ? item.GetComponent<Dynamite>() : null;
                if (d == null || d.explosionPrefab == null) continue;
                // The first item found is kept unless an item named "Dynamite" comes up, and the
                // last such item wins.
                if (found == null || item.name == "Dynamite") found = d;
            }
            _vanilla = found != null ? found.explosionPrefab : null;
            var described = new System.Text.StringBuilder();
            if (_vanilla == null)
            {
                described.Append("no dynamite explosion found; boom and flash only");
            }
            else
            {
                described.Append($"'{_vanilla.name}' (from '{found.name}'): ");
                // Lists the component types other than Transform, with counts, for example
                // "ParticleSystem x3".
                described.Append(string.Join(", ",
                    _vanilla.GetComponentsInChildren<Component>(true)
                        .Where(c => c != null && !(c is Transform))
                        .GroupBy(c => c.GetType().Name)
                        .Select(g => g.Count() > 1 ? $"{g.Key} x{g.Count()}" : g.Key)));
            }
            Described = described.ToString();
            Plugin.Log.LogInfo("Missile blast: " + Described);
            return _vanilla;
        }

        /// <summary>Component types taken off the vanilla explosion.</summary>
        private static readonly HashSet<string> Drop = new() { "AOE" };

        /// <summary>
        /// DestroyImmediate is used because the copy is activated in the same frame, and a deferred
        /// Destroy would let these components run first.
        /// </summary>
        private static void Strip(GameObject go)
        {
            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                bool keep = !Drop.Contains(c.GetType().Name);
                // Removes the types listed in Drop and every collider, joint and network view.
                if (!keep || c is Collider || c is Joint || c is PhotonView)
                    UnityEngine.Object.DestroyImmediate(c);
            }
            // Rigidbodies go in a second pass, after the joints that depend on them are gone.
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
        }

        private sealed class Fade : MonoBehaviour
        {
            public Light Light;
            private float _t0, _i0;
            private void Start() { _t0 = Time.time; _i0 = Light != null ? Light.intensity : 0; }
            private void Update()
            {
                if (Light == null) return;
                float e = (Time.time - _t0) / 0.55f;
                Light.intensity = _i0 * Mathf.Clamp01(1 - e) * Mathf.Clamp01(1 - e);
                if (e >= 1) Light.enabled = false;
            }
        }

        /// <summary>
        /// Stays "not yet" until Vanilla runs, then holds the found explosion's description or the
        /// miss message.
        /// </summary>
        public static string Described = "not yet";
        private static GameObject _vanilla;
        private static bool _looked;
    }
}
