using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LostCity.Game
{
    // Rope bridges that catch you out.
    //
    // Each bridge counts the different people who have stepped on it during a run. Every client
    // reports its own foot once and shares it with the room, so all clients count the same feet.
    // Up to its capacity the bridge shakes and creaks; one more and it snaps: the colliders go,
    // the break sounds and particles play, and what is left dissolves.
    public sealed class BridgeWear : MonoBehaviour
    {
        public const byte EventCode = 177;
        public const string RunKey = "LostCity.run";
        const float ShakeSeconds = 1.6f;
        const float DissolveSpeed = 0.7f;

        // Per room, kept across reloads: run -> bridge -> who touched it.
        // The run code is in the room's properties; a stale one costs nothing, it is just never asked about again.
        static readonly Dictionary<(string, int), HashSet<int>> Touches = new Dictionary<(string, int), HashSet<int>>();
        static readonly List<BridgeWear> Live = new List<BridgeWear>();
        static bool _registered;

        public int Index;
        public int Capacity;                  // feet the bridge holds; one more gets you
        public AudioSource Creak;
        public SFX_Instance[] BreakSfx;       // played in the world at the bridge
        public ParticleSystem BreakParticles; // played when the bridge snaps
        JungleVine _vine;
        Material _mat;          // the material instance the jitter and the dissolve drive
        bool _hooked;
        bool _reported;         // each client reports its own foot once
        bool _breaking;
        bool _gone;             // already fell; a refresh is a no-op
        int _seen;              // last count we reacted to
        float _jitter;          // current jitter level
        float _jitterUntil;     // jitter this strong until then, then back to nothing

        public static void Register()
        {
            if (_registered) return;
            _registered = true;
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }

        public static void NewRun()
        {
            // A new run: nothing carries over. Master picks the run code and every client counts from it.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            var run = Guid.NewGuid().ToString("N").Substring(0, 12);
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { RunKey, run } });
            if (!PhotonNetwork.OfflineMode) // an offline room runs no event traffic
                PhotonNetwork.RaiseEvent(EventCode, null,
                    new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache }, SendOptions.SendReliable);
        }

        static string Run()
        {
            return PhotonNetwork.CurrentRoom?.CustomProperties[RunKey] as string ?? "";
        }

        static void OnEvent(ExitGames.Client.Photon.EventData e)
        {
            if (e.Code != EventCode || !(e.CustomData is object[] d) || d.Length < 3) return;
            try { Count((string)d[0], (int)d[1], (int)d[2]); }
            catch (Exception x) { Plugin.Log.LogDebug("bridge wear event: " + x.Message); }
        }

        // One foot per person per bridge; returns how many feet that makes.
        static int Count(string run, int index, int actor)
        {
            if (!Touches.TryGetValue((run, index), out var people))
                Touches[(run, index)] = people = new HashSet<int>();
            people.Add(actor);
            if (run == Run())
                foreach (var b in Live)
                    if (b.Index == index) b.Seen(people.Count);
            return people.Count;
        }

        // A normal room runs no event traffic with one person in it: drive a bridge yourself in testing.
        public static void DevTouch(int index, int actor)
        {
            Count(Run(), index, actor);
        }

        static int Scouts(int index)
        {
            return Touches.TryGetValue((Run(), index), out var p) ? p.Count : 0;
        }

        // jungle: the generated vine head carrying the shipped colliders and the rope renderers
        public void Hook(JungleVine vine)
        {
            _vine = vine;
            // One material instance from the first renderer drives the jitter and the dissolve.
            var r = GetComponentInChildren<Renderer>();
            if (r != null) _mat = r.material;
            if (vine.colliderRoot != null)
                foreach (var col in vine.colliderRoot.GetComponentsInChildren<Collider>(true))
                {
                    // a CollisionModifier on each collider's GameObject reports who steps on it
                    var cm = col.gameObject.AddComponent<CollisionModifier>();
                    cm.applyEffects = false;
                    cm.onCollide += OnCollide;
                }
            _hooked = true;
            var scouts = Scouts(Index);
            if (scouts > Capacity)
            {
                Vanish(); // already broken earlier in this run
                return;
            }
            _seen = scouts;
        }

        void Update()
        {
            if (_mat == null || _gone) return;
            if (_jitter > 0 && Time.time > _jitterUntil) _jitter = 0; // jitter is finished, going back to stillness
            _mat.SetFloat("_JitterAmount", _jitter);
        }

        void OnEnable()
        {
            Live.Add(this);
            if (_hooked && _breaking && !_gone) StartCoroutine(Break()); // the snap was cut short while we were out
            if (_hooked) Seen(Scouts(Index)); // someone got on while we were out of the room
        }

        void OnDisable()
        {
            Live.Remove(this);
        }

        void OnCollide(Character c, CollisionModifier cm, Collision col, Bodypart part)
        {
            if (_reported || _gone || c == null || !c.IsLocal || c.data.dead) return;
            _reported = true;
            var me = PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;
            var run = Run();
            Count(run, Index, me);
            if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
                PhotonNetwork.RaiseEvent(EventCode, new object[] { run, Index, me },
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others, CachingOption = EventCaching.AddToRoomCacheGlobal }, SendOptions.SendReliable);
        }

        void Seen(int n)
        {
            if (!_hooked || _gone || n <= _seen) return;
            _seen = n;
            if (n > Capacity) { if (!_breaking) StartCoroutine(Break()); return; }
            Jitter(n == Capacity ? 0.55f : 0.3f, n == Capacity ? 1f : 0.5f);
            if (Creak != null && n == Capacity) Creak.Play();
        }

        void Jitter(float amount, float seconds)
        {
            _jitter = Mathf.Max(_jitter, amount);
            _jitterUntil = Mathf.Max(_jitterUntil, Time.time + seconds);
        }

        IEnumerator Break()
        {
            _breaking = true;
            Plugin.Log.LogInfo($"Rope bridge {Index} snaps ({_seen} scouts, holds {Capacity}).");
            if (Creak != null) Creak.Play();
            Jitter(1f, ShakeSeconds);
            yield return new WaitForSeconds(ShakeSeconds);
            if (Creak != null) Creak.Stop();
            if (BreakSfx != null)
                foreach (var s in BreakSfx)
                    if (s != null) s.Play(transform.position);
            if (BreakParticles != null) BreakParticles.Play();
            Vanish(dissolveIn: true);
        }

        // The colliders go at once. After a snap the shader dissolves what is left;
        // a bridge that was already broken when it was hooked is hidden at once.
        void Vanish(bool dissolveIn = false)
        {
            _gone = true;
            if (_vine != null && _vine.colliderRoot != null)
                Destroy(_vine.colliderRoot.gameObject);
            if (_mat == null) return;
            _mat.SetFloat("_JitterAmount", 0f);
            _mat.SetFloat("_AlphaClip", 0.01f); // almost nothing is cut away to begin with
            if (dissolveIn) StartCoroutine(Dissolve());
            else Hide();
        }

        IEnumerator Dissolve()
        {
            for (var t = 0f; t < 1f; t += Time.deltaTime * DissolveSpeed)
            {
                _mat.SetFloat("_BreakAmount", t);
                yield return null;
            }
            Hide();
        }

        void Hide()
        {
            foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        }
    }
}
