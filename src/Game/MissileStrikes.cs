using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using ExitGames.Client.Photon;
using HarmonyLib;
using LostCity.Gen;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LostCity.Game
{
    /// <summary>
    /// Missile alerts for scouts who have gone far enough into the city.
    /// The host picks the interval to the next salvo at random from <see cref="Plugin.MissileIntervalMin"/>
    /// to <see cref="Plugin.MissileIntervalMax"/> and broadcasts each alert; every client then shows
    /// the countdown, plays the alarm for each targeted scout and launches the missiles at them.
    /// </summary>
    public sealed class MissileStrikes : MonoBehaviour
    {
        public const byte EventCode = 179;

        /// <summary>How long a salvo takes to get there; the screen counts down over the last stretch.</summary>
        private const float Flight = 3.4f;
        /// <summary>Volume of the alarm tone.</summary>
        private const float ToneVolume = 0.6f;

        private static MissileStrikes _instance;
        private static bool _registered;
        private CityState _city;
        private bool _armed;
        private float _next;
        private int _alerts;
        private int _running;
        private readonly List<AlertScreen> _screens = new();

        /// <summary>Seconds until the next scheduled salvo, or -1 when none is pending.</summary>
        public static float NextAlertIn => _instance != null && _instance._armed
            ? _instance._next - Time.time
            : -1f;

        /// <summary>The warning time of the last alert the host sent.</summary>
        public static float LastWarning { get; private set; }

        public static void Register()
        {
            if (_registered) return;
            _registered = true;
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }

        private void Awake() => _instance = this;

        internal static void Note(string s)
        {
            Log.Add($"{Time.time:F1}s {s}");
            if (Log.Count > 200) Log.RemoveAt(0);
            Plugin.Log.LogInfo("Missiles: " + s);
        }

        /// <summary>Missiles need a live build whose ladder asks for a missile site.</summary>
        private static bool Active(CityState s) =>
            s != null && s.Root != null && s.Root.activeInHierarchy && s.Rules.Missiles;

        /// <summary>A scout eligible to be marked: alive, registered to a player, not a bot.</summary>
        private static bool Scout(Character c) =>
            c != null && c.gameObject.activeInHierarchy && !c.isBot &&
            c.IsRegisteredToPlayer && !c.data.dead;

        /// <summary>Whether a local point lies within the city's bounds, with some margin.</summary>
        private static bool InCity(CityState s, Vector3 local) =>
            local.x > s.Layout.XMin - 25f && local.x < s.Layout.XMax + 25f &&
            local.z > s.Layout.ZStart - 2f && local.z < s.Layout.WallZ + 40f;

        /// <summary>0 at the gate, 1 at the wall.</summary>
        public static float Progress(CityState s, Vector3 local) =>
            Mathf.InverseLerp(s.Layout.ZStart, s.Layout.WallZ, local.z);

        /// <summary>0 at the water level, 1 at the top of the plateau.</summary>
        public static float Height(CityState s, Vector3 local) =>
            Mathf.InverseLerp(s.Layout.Water.Level, s.Layout.PlateauTop, local.y);

        /// <summary>
        /// True for a scout in <see cref="Entered"/> who is still within the city and below the
        /// height at which missiles stop.
        /// </summary>
        public static bool Targeted(CityState s, Character c)
        {
            if (!Scout(c) || !Entered.Contains(c)) return false;
            Vector3 local = s.ToLocal(c.Center);
            return InCity(s, local) && Height(s, local) < s.Rules.MissileStop;
        }

        /// <summary>Which shelter footprint contains the point, or -1.</summary>
        public static int ShelterIndex(CityState s, Vector3 local)
        {
            List<ShelterBox> boxes = s.Layout.Shelters;
            for (int i = 0; i < boxes.Count; i++) if (boxes[i].Contains(local)) return i;
            return -1;
        }

        /// <summary>Whether the character stands inside a shelter footprint.</summary>
        public static bool UnderCover(CityState s, Character c) =>
            c != null && s != null && ShelterIndex(s, s.ToLocal(c.Center)) >= 0;

        /// <summary>
        /// Moves a point lying inside shelter boxes back against the direction until it stands
        /// outside every box, in at most eight steps.
        /// </summary>
        public static Vector3 Exit(CityState s, Vector3 p, Vector3 dir)
        {
            Vector3 away = -dir.normalized;
            for (int guard = 0; guard < 8; guard++)
            {
                int hit = ShelterIndex(s, p);
                if (hit < 0) break;
                ShelterBox box = s.Layout.Shelters[hit];
                float t = float.MaxValue;
                for (int axis = 0; axis < 3; axis++)
                {
                    if (Mathf.Abs(away[axis]) < 1e-5f) continue;
                    float side = away[axis] > 0f ? box.Max[axis] : box.Min[axis];
                    t = Mathf.Min(t, (side - p[axis]) / away[axis]);
                }
                if (t == float.MaxValue) break;
                p += away * (t + 0.02f);
            }
            return p;
        }

        private void Update()
        {
            CityState s = CityRuntime.Current;
            if (!ReferenceEquals(s, _city))
            {
                // either a new build or a removed one: nothing persists past the run
                _city = s;
                _armed = false;
                _alerts = 0;
                Entered.Clear();
            }
            if (!Active(s)) return;

            // every client tracks who has climbed past the gate; only the host draws or rolls
            float start = s.Rules.MissileStart;
            foreach (Character c in Character.AllCharacters)
            {
                if (!Scout(c) || Entered.Contains(c)) continue;
                Vector3 local = s.ToLocal(c.Center);
                if (InCity(s, local) && Progress(s, local) >= start) Entered.Add(c);
            }
            Entered.RemoveWhere(c => c == null);

            if (!PhotonNetwork.IsMasterClient || !AutoAlerts) return;

            bool anyTargeted = Character.AllCharacters.Any(c => Targeted(s, c));
            if (!_armed)
            {
                // first alert only comes once a scout has earned one
                if (!anyTargeted) return;
                _armed = true;
                _next = Time.time + Mathf.Max(5f, Plugin.MissileFirstAlert.Value);
                Note($"a scout is {start * 100f:F0}% into the city: the first alert in " +
                    $"{_next - Time.time:F0} s");
                return;
            }
            if (Time.time < _next) return;
            if (_running > 0) return;
            if (!anyTargeted) { _next = Time.time + 10f; return; }
            Fire();
        }

        /// <summary>
        /// The host's roll: picks the time of the next alert from the configured range, announces
        /// this one to everyone and starts it locally.  With <paramref name="force"/> every scout
        /// already inside the city is added to the targets first.
        /// </summary>
        public static void Fire(bool force = false)
        {
            MissileStrikes me = _instance;
            if (me == null || !PhotonNetwork.IsMasterClient) return;
            CityState s = CityRuntime.Current;
            if (force && Active(s))
            {
                foreach (Character c in Character.AllCharacters)
                    if (Scout(c) && InCity(s, s.ToLocal(c.Center))) Entered.Add(c);
            }
            float min = Mathf.Max(20f, Plugin.MissileIntervalMin.Value);
            float max = Mathf.Max(min, Plugin.MissileIntervalMax.Value);
            me._next = Time.time + UnityEngine.Random.Range(min, max);
            me._armed = true;
            LastWarning = Mathf.Clamp(
                me._alerts++ == 0 ? Plugin.MissileFirstWarning.Value : Plugin.MissileWarning.Value,
                4f, 30f);
            object[] data = { Run(), me._alerts, PhotonNetwork.ServerTimestamp, LastWarning,
                Mathf.Clamp(Plugin.MissileDamage.Value, 0f, 2f),
                (int)Plugin.MissileStatus.Value, UnityEngine.Random.Range(1, int.MaxValue) };
            if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
                PhotonNetwork.RaiseEvent(EventCode, data, new RaiseEventOptions
                {
                    Receivers = ReceiverGroup.Others
                }, SendOptions.SendReliable);
            // the host starts its own alert here: offline and a lagging own client both need the alert
            Begin(data, 0f);
        }

        private static string Run() =>
            ((PhotonNetwork.CurrentRoom)?.CustomProperties[BridgeWear.RunKey]) as string ?? "";

        private static void OnEvent(EventData e)
        {
            if (e.Code != EventCode || !(e.CustomData is object[] d) || d.Length < 7) return;
            Player master = PhotonNetwork.MasterClient;
            if (master == null || e.Sender != master.ActorNumber) return;
            try
            {
                int stamp = Convert.ToInt32(d[2], System.Globalization.CultureInfo.InvariantCulture);
                float late = Mathf.Clamp((PhotonNetwork.ServerTimestamp - stamp) / 1000f, 0f, 3f);
                Begin(d, late);
            }
            catch (Exception x) { Plugin.Log.LogDebug("missile event: " + x.Message); }
        }

        private static void Begin(object[] d, float late)
        {
            MissileStrikes me = _instance;
            if (me == null || d[0] as string != Run()) return;
            CityState s = CityRuntime.Current;
            if (!Active(s)) return;
            int id = Convert.ToInt32(d[1], System.Globalization.CultureInfo.InvariantCulture);
            float warning = Mathf.Clamp(
                Convert.ToSingle(d[3], System.Globalization.CultureInfo.InvariantCulture), 4f, 30f);
            float damage = Mathf.Clamp(
                Convert.ToSingle(d[4], System.Globalization.CultureInfo.InvariantCulture), 0f, 2f);
            CharacterAfflictions.STATUSTYPE status =
                (CharacterAfflictions.STATUSTYPE)Convert.ToInt32(d[5], System.Globalization.CultureInfo.InvariantCulture);
            int seed = Convert.ToInt32(d[6], System.Globalization.CultureInfo.InvariantCulture);
            me.StartCoroutine(me.Alert(s, id, Time.time - late, warning, damage, status, seed));
        }

        private IEnumerator Alert(CityState s, int id, float start, float warning, float damage,
            CharacterAfflictions.STATUSTYPE status, int seed)
        {
            List<Character> targets = Character.AllCharacters.Where(c => Targeted(s, c)).ToList();
            Note($"alert {id}: {targets.Count} scout(s) under threat " +
                $"({string.Join(", ", targets.Select(c => c.characterName))}), " +
                $"{warning:F0} s warning, {damage:F2} {status}");
            if (targets.Count == 0) yield break;

            _running++;
            var screen = new AlertScreen();
            _screens.Add(screen);
            float flight = Mathf.Min(Flight, warning - 1f);
            try
            {
                foreach (Character c in targets)
                {
                    AlertPhone view = AlertPhone.Show(c, screen, start, warning);
                    bool mine = c == Character.localCharacter;
                    var tone = new GameObject("LostCity_AlertTone");
                    if (mine) tone.transform.SetParent(transform, false);
                    else if (view != null) tone.transform.SetParent(view.transform, false);
                    AudioSource alarm = StrikeAudio.Source(tone, StrikeAudio.Alert,
                        (mine ? 0.75f : 1f) * ToneVolume, !mine, 4f, 70f);
                    alarm.time = Mathf.Clamp(Time.time - start, 0f, alarm.clip.length - 0.1f);
                    alarm.Play();
                    Destroy(tone, alarm.clip.length + 0.5f);
                }
                Blast.Preload(flight);
                while (Time.time < start + warning - flight)
                {
                    screen.Show(start + warning - Time.time, warning, Time.time - start);
                    yield return null;
                }
                foreach (Character c in targets)
                    if (c != null) Missile.Launch(s, c, start + warning, flight,
                        seed ^ (c.photonView != null ? c.photonView.OwnerActorNr * 7919 : 0),
                        damage, status);
                while (Time.time < start + warning)
                {
                    screen.Show(start + warning - Time.time, warning, Time.time - start);
                    yield return null;
                }
                screen.Show(0f, warning, Time.time - start);
                yield return new WaitForSeconds(1f);
            }
            finally
            {
                screen.Destroy();
                _screens.Remove(screen);
                _running--;
            }
        }

        /// <summary>
        /// A fresh build or a fresh race: starts the quiet window before the first alert over,
        /// drops every warning still running and forgets the scouts already inside.
        /// </summary>
        internal static void Reset()
        {
            Entered.Clear();
            AlertPhone.Reset();
            Missile.Reset();
            if (_instance != null)
            {
                _instance.StopAllCoroutines();
                foreach (AlertScreen a in _instance._screens) a.Destroy();
                _instance._screens.Clear();
                _instance._running = 0;
                _instance._armed = false;
                _instance._alerts = 0;
            }
        }

        /// <summary>Scouts past the gate; the first alert is armed once one of them is targeted.</summary>
        private static readonly HashSet<Character> Entered = new();
        /// <summary>The most recent missile events, at most 200.</summary>
        public static readonly List<string> Log = new();
        /// <summary>Whether the host schedules alerts on its own.</summary>
        public static bool AutoAlerts = true;
    }

    /// <summary>
    /// Scales the game's night cold rate by <see cref="Plugin.NightColdInside"/> while the local
    /// character is under one of the city's shelters; elsewhere the rate is unchanged.
    /// </summary>
    [HarmonyPatch]
    internal static class NightCold
    {
        private static int _patched;
        public static int Patched => _patched;

        /// <summary>The shelter test is refreshed at most every 0.25 s.</summary>
        private static float _checked = float.MinValue;
        private static bool _inside;

        /// <summary>Re-derives the factor for the very next read; the geometry test runs on it only every 0.25 s.</summary>
        public static float RateNow()
        {
            _checked = float.MinValue;
            return Rate();
        }

        /// <summary>Whether the factor applies right now.</summary>
        public static bool Inside => _inside;

        [HarmonyPatch(typeof(CharacterAfflictions), "UpdateNormalStatuses")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> code)
        {
            MethodInfo rate = AccessTools.PropertyGetter(typeof(Ascents), nameof(Ascents.nightColdRate));
            MethodInfo ours = AccessTools.Method(typeof(NightCold), nameof(Rate));
            _patched = 0;
            foreach (CodeInstruction i in code)
            {
                if (i.Calls(rate))
                {
                    _patched++;
                    yield return new CodeInstruction(
                            i.opcode == OpCodes.Callvirt ? OpCodes.Call : i.opcode, ours)
                        .WithLabels(i.labels).WithBlocks(i.blocks);
                }
                else yield return i;
            }
            if (_patched == 0)
                Plugin.Log.LogWarning("NightCold: the game's night cold call was not found; " +
                    "the cold inside buildings is vanilla.");
            else Plugin.Log.LogInfo($"NightCold: night cold inside the city's buildings scaled " +
                $"({_patched} call).");
        }

        public static float Rate()
        {
            float night = Ascents.nightColdRate;
            if (Time.time - _checked > 0.25f || Time.time < _checked)
            {
                _checked = Time.time;
                CityState s = CityRuntime.Current;
                Character local = Character.localCharacter;
                _inside = s != null && s.Root != null && s.Root.activeInHierarchy &&
                    local != null && MissileStrikes.UnderCover(s, local);
            }
            return _inside ? night * Mathf.Clamp01(Plugin.NightColdInside.Value) : night;
        }
    }
}
