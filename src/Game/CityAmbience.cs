/*
 * Plays positioned ambience around the local player while they are inside the city's bounds, and
 * turns the game's own day and night sources down by the same fade. Update restarts the timers
 * when the city changes and moves a shared gain toward 1 or 0. It also keeps a looping water
 * source under the player and fires creak, debris and collapse one-shots on random timers at
 * points on shelter boxes. LateUpdate then reapplies the reduced volume to the game's beds every
 * frame, using the gain that Update left.
 */
using UnityEngine;
using System.Collections.Generic;

namespace LostCity.Game;

/// <summary>
/// The city's ambience: the water against it as a loop, and occasional timber creaks, rubble
/// settling and a rare distant roof collapse, all sounded from the walls. While the player is in the
/// city the game's own day and night beds are turned down.
/// </summary>
public sealed class CityAmbience : MonoBehaviour
{
    /// <summary>
    /// A mix factor for the whole bed, applied a second time to the creaks.
    /// </summary>
    private const float Mix = 0.8f;
    /// <summary>
    /// Multiplies every one-shot interval: a creak's 6–16 s draw becomes 18–48 s.
    /// </summary>
    private const float Spacing = 3f;

    private float Now => Time.time;

    // What the ambience is doing, for diagnostics.
    public static string Status = "not started";

    private readonly System.Random _rnd = new();
    /// <summary>
    /// Count of one-shots started, reported only in Status.
    /// </summary>
    private int _played;
    private AudioSource _water;
    private readonly List<AudioSource> _pool = new();
    /// <summary>
    /// Each game bed, the volume last written to it and its volume before the turn-down.
    /// </summary>
    private readonly List<(AudioSource source, float last, float baseVolume)> _beds = new();
    /// <summary>
    /// Fade level shared by Update and LateUpdate: 0 outside the city, 1 inside, moved at 0.5 per
    /// second.
    /// </summary>
    private float _gain;
    private float _nextCreak;
    private float _nextDebris;
    // The rarest one-shot: a roof falling far off.
    private float _nextCollapse;
    private CityState _city;
    private AmbienceAudio _ambience;

    private void Update()
    {
        var city = CityRuntime.Current;
        var c = Character.localCharacter;
        // Runs before the early return, so a city that appears, changes or goes away always
        // restarts the timers and stops the water.
        if (city != _city) Reset(city);

        if (city == null || !CityRuntime.Active || c == null
            || !Plugin.Ambience.Value || !city.Root.activeInHierarchy)
        {
            // Fading rather than cutting, so leaving or switching off the ambience takes up to two
            // seconds, and the game's beds come back up over the same time.
            Fade(0f);
            return;
        }

        Vector3 p = city.ToLocal(c.Center);
        var lay = city.Layout;

        // The walled area, a little beyond the outer faces so the approach is already heard;
        // outside it everything fades out.
        bool inCity = p.x > lay.XMin - 30f && p.x < lay.XMax + 30f
                      && p.z > lay.ZStart - 10f && p.z < lay.WallZ + 10f
                      && p.y < lay.PlateauTop + 20f;
        Fade(inCity ? 1f : 0f);
        // Nothing is started or moved while the gain is effectively zero; the timers keep their
        // due times, so overdue one-shots fire as soon as the gain is back.
        if (_gain <= 0.001f) return;

        // Example: AmbienceVolume 1 at full gain gives 0.8, so the water plays at 0.44.
        float vol = Plugin.AmbienceVolume.Value * _gain * Mix;

        // The water: looped, following the player along the surface at the water level. The game's
        // recorded surf is used when it is there, the synthesized loop otherwise.
        float level = lay.Water.Level;
        if (_water == null)
        {
            var clip = CityAudio.RecordedWater();
            _water = MakeSource("CityAmbience_Water", clip != null ? clip : CityAudio.Water,
                loop: true, minDistance: 4f, maxDistance: 45f);
            // Starts the recording somewhere in its first 90% so the loop does not always open on
            // the same stretch; the synthesized loop always starts at its head.
            if (clip != null) _water.time = (float)_rnd.NextDouble() * clip.length * 0.9f;
        }
        // The player's own x and z at the water level, so the source is always straight below or
        // above them and its distance is just their height over the water.
        _water.transform.position = city.Frame.ToWorld(new Vector3(p.x, level, p.z));
        _water.volume = 0.55f * vol;
        if (!_water.isPlaying) _water.Play();

        bool under = UnderCover(lay, p);
        // Written only while the gain is above zero; once faded out, Status keeps its last text.
        Status = $"in the city (gain {_gain:F2}), water loop "
               + $"{(_water.isPlaying ? "playing" : "silent")} {Vector3.Distance(_water.transform.position, c.Center):F0} away, "
               + $"{_played} one-shots so far, {_beds.Count} game beds turned down to {Plugin.JungleBedVolume.Value:F2}, under cover {under}";

        // The structural one-shots: sounded from the walls, so they always have stone behind them.
        if (Now >= _nextCreak)
        {
            // The next due time is set before the point search, so a failed search skips this
            // creak instead of retrying every frame.
            _nextCreak = Now + Range(6f, 16f) * Spacing;
            if (FacadePoint(city, p, 15f, 90f, out var at))
                Play(CityAudio.Creak(_rnd.Next(3)), at, Mix * vol, Range(0.75f, 1.2f), 8f, 140f);
        }
        if (Now >= _nextDebris)
        {
            _nextDebris = Now + Range(14f, 40f) * Spacing;
            if (FacadePoint(city, p, 20f, 80f, out var at))
                Play(CityAudio.Debris(_rnd.Next(2)), at, 0.75f * vol, Range(0.85f, 1.15f), 6f, 110f);
        }
        // One distant roof fall, far off the walls, the rarest sound this bed makes.
        if (Now >= _nextCollapse)
        {
            _nextCollapse = Now + Range(80f, 200f) * Spacing;
            // Searched for 140 to 320 m away, well beyond the nearby walls; with a 60 m minimum
            // distance it carries much further than the other one-shots.
            if (FacadePoint(city, p, 140f, 320f, out var at))
                Play(CityAudio.Collapse, at, 1f * vol, Range(0.8f, 1.05f), 60f, 700f);
        }
    }

    // LateUpdate runs after every Update in the scene, so a bed that wakes itself during the same
    // frame still comes out down.
    private void LateUpdate()
    {
        var c = Character.localCharacter;
        if (c == null) return;
        // Rescans when no AmbienceAudio is held or the local character's root has changed; while
        // none is found the scan repeats every frame.
        if (_ambience == null || _ambience.transform.root != c.transform.root) FindBeds(c);

        // Example: with JungleBedVolume 0.2 and a gain of 0.5 the beds play at 0.6 of their base;
        // at zero gain they are back at their full base.
        float target = Mathf.Lerp(1f, Mathf.Clamp01(Plugin.JungleBedVolume.Value), _gain);
        for (int i = 0; i < _beds.Count; i++)
        {
            var (source, last, baseVolume) = _beds[i];
            // A destroyed source compares equal to null and is skipped, but it stays in the list.
            if (source == null) continue;
            // If the game changed the volume since last frame it has woken the bed up: treat that
            // as its new base rather than fighting it for every frame it stays up.
            float baseNow = Mathf.Abs(source.volume - last) < 0.0001f ? baseVolume : source.volume;
            source.volume = baseNow * target;
            _beds[i] = (source, source.volume, baseNow);
        }
    }

    /// <summary>
    /// Finds the game's own day and night beds on the player's AmbienceAudio. The stinger and the
    /// main music are left alone; only the sources whose names start with "Day" or "Night" are taken.
    /// </summary>
    private void FindBeds(Character c)
    {
        _beds.Clear();
        _ambience = c.GetComponentInChildren<AmbienceAudio>(true);
        if (_ambience == null) return;
        var taken = new List<string>();
        foreach (var source in _ambience.GetComponentsInChildren<AudioSource>(true))
        {
            // The stinger and main music are excluded first, even if their names would match.
            if (source == _ambience.stingerSource || source == _ambience.mainMusic) continue;
            string name = source.gameObject.name;
            if (!name.StartsWith("Day", System.StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith("Night", System.StringComparison.OrdinalIgnoreCase)) continue;
            // A last value of -1 can never match a real volume, so LateUpdate's first pass takes
            // the source's current volume as its base.
            _beds.Add((source, -1f, source.volume));
            taken.Add(name + " (" + (source.clip != null ? source.clip.name : "no clip") + ")");
        }
        Plugin.Log.LogInfo("City ambience: turning down the game's beds " + string.Join(", ", taken) + " in the city.");
    }

    private void Reset(CityState s)
    {
        _city = s;
        _gain = 0f;
        // The first one-shots come sooner than later ones: a creak after 9–24 s, debris after
        // 30–75 s and a collapse after 120–270 s.
        _nextCreak = Now + Range(3f, 8f) * Spacing;
        _nextDebris = Now + Range(10f, 25f) * Spacing;
        _nextCollapse = Now + Range(40f, 90f) * Spacing;
        if (_water != null) _water.Stop();
    }

    private void Fade(float target)
    {
        // At 0.5 per second, a full fade in or out takes two seconds.
        _gain = Mathf.MoveTowards(_gain, target, Time.deltaTime * 0.5f);
        // Stopped, not just silenced, once fully faded; Update starts it again when the gain
        // returns.
        if (_gain <= 0.001f && _water != null && _water.isPlaying) _water.Stop();
    }

    private float Range(float a, float b) => a + (float)_rnd.NextDouble() * (b - a);

    /// <summary>
    /// True when the point is standing under one of the shelters, read from the layout's catalogue
    /// of covered boxes.
    /// </summary>
    private static bool UnderCover(LostCity.Gen.CityLayout lay, Vector3 local)
    {
        // Used only for the Status text.
        foreach (var box in lay.Shelters)
            if (box.Contains(local)) return true;
        return false;
    }

    /// <summary>
    /// Picks a point on a wall face near the player, between min and max metres, above the water,
    /// so a one-shot always has stone behind it rather than sounding from the middle of the street.
    /// </summary>
    private bool FacadePoint(CityState s, Vector3 local, float min, float max, out Vector3 world)
    {
        world = default;
        var boxes = s.Layout.Shelters;
        // With no shelters, there is nowhere to sound a one-shot, so none plays.
        if (boxes.Count == 0) return false;

        // Twelve random shelters are tried; if none gives a point between min and max metres, the
        // caller's sound is skipped.
        for (int attempt = 0; attempt < 12; attempt++)
        {
            var box = boxes[_rnd.Next(boxes.Count)];
            var mid = (box.Min + box.Max) * 0.5f;
            var o = local - mid;
            var size = box.Max - box.Min;
            // Put the candidate on the face on the player's side of the box.
            bool stands = Mathf.Abs(o.x) / Mathf.Max(1f, size.x) > Mathf.Abs(o.z) / Mathf.Max(1f, size.z);
            Vector3 face = stands
                ? new Vector3(o.x > 0f ? box.Max.x : box.Min.x, 0f, Range(box.Min.z, box.Max.z))
                : new Vector3(Range(box.Min.x, box.Max.x), 0f, o.z > 0f ? box.Max.z : box.Min.z);
            // Height is the player's plus -15 to 25 m, kept inside the box and at least 1 m above
            // the water.
            face.y = Mathf.Clamp(local.y + Range(-15f, 25f), Mathf.Max(box.Min.y, s.Layout.Water.Level + 1f), box.Max.y);

            // Measured in three dimensions, height included.
            float dist = Vector3.Distance(face, local);
            if (dist < min || dist > max) continue;
            world = s.Frame.ToWorld(face);
            return true;
        }
        return false;
    }

    private AudioSource MakeSource(string name, AudioClip clip, bool loop, float minDistance, float maxDistance)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var src = StrikeAudio.Source(go, clip, 0f, true, minDistance, maxDistance, 0f);
        src.loop = loop;
        src.priority = 120;
        // Linear roll-off reaches silence at the maximum distance; Play switches its one-shot
        // sources to logarithmic.
        src.rolloffMode = AudioRolloffMode.Linear;
        return src;
    }

    private void Play(AudioClip clip, Vector3 at, float volume, float pitch, float minDistance, float maxDistance)
    {
        AudioSource src = null;
        foreach (var s in _pool)
            if (!s.isPlaying) { src = s; break; }
        if (src == null)
        {
            // At most eight one-shots sound at once; when all are busy, the new one is dropped
            // rather than cutting one off.
            if (_pool.Count >= 8) return;
            // The distances given here are overwritten below on every play, as for a reused
            // source.
            src = MakeSource("CityAmbience_OneShot", clip, loop: false, minDistance, maxDistance);
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            _pool.Add(src);
        }

        src.transform.position = at;
        src.clip = clip;
        src.volume = volume;
        src.pitch = pitch;
        src.minDistance = minDistance;
        src.maxDistance = maxDistance;
        src.Play();
        _played++;
    }
}
