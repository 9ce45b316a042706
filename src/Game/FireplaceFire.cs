/*
 * Runs a fireplace on two clocks. Every frame it flickers its light. Every half-second tick it
 * sleeps or wakes its flames, light and sound by camera distance, then takes a little Cold off the
 * local player if they stand in front of it within range. It is also a hold-to-cook interactible:
 * Interact remembers the held cookable item and starts its visuals, and the finished or cancelled
 * cast either cooks that item or stops the visuals, clearing the remembered item either way.
 */
using UnityEngine;

namespace LostCity.Game
{
    /// A fireplace. A cookable item held by a player is cooked by holding interact on it.
    /// Standing near the burning part takes the Cold status down. The flames, light and crackle
    /// sleep beyond a wake distance from the camera.
    public sealed class FireplaceFire : MonoBehaviour, IInteractibleConstant
    {
        public float CookTime = 5f;
        public float Warmth = 0.04f;   // how much cold it takes off, per second
        public float Radius = 4.5f;    // metres from the flames
        private const float WakeDistance = 55f;
        private const float Tick = 0.5f;
        public GameObject Flames;      // the particle flames
        public Light Light;
        public AudioSource Crackle;
        public float Seed;             // so the fires do not flicker as one
        private Item _cooking;
        private float _next;
        private bool _awake = true;
        public static float Warmed;    // how much cold has been taken off in this run
        private void Start()
        {
            _next = Time.time + Random.value * Tick;   // so the fires do not all look at the clock on the same beat
            Ignite();
            if (Crackle != null) Crackle.Play();
        }
        private void Ignite()
        {
            if (Flames == null) return;
            // Includes inactive children and only starts systems not already playing, so calling
            // it again on wake does not restart running flames.
            foreach (var ps in Flames.GetComponentsInChildren<ParticleSystem>(true))
                if (!ps.isPlaying) ps.Play(false);
        }
        private void Update()
        {
            // Flickers only while awake; with PerlinNoise near 0..1 and the sine adding ±0.06,
            // intensity stays roughly between 1.5×0.76 = 1.14 and 1.5×1.06 = 1.59.
            if (_awake && Light != null)
                Light.intensity = 1.5f * (0.82f + 0.18f * Mathf.PerlinNoise(Seed, Time.time * 2.3f)
                                          + 0.06f * Mathf.Sin(Time.time * 17f + Seed));
            if (Time.time < _next) return;
            _next = Time.time + Tick;
            var cam = Camera.main;
            // Compares squared distances (55² = 3025) to skip a square root; with no main camera
            // the fire counts as awake.
            var awake = cam == null || (cam.transform.position - transform.position).sqrMagnitude < WakeDistance * WakeDistance;
            // Touches the parts only when the state flips, not on every tick.
            if (awake != _awake)
            {
                _awake = awake;
                if (Flames != null) Flames.SetActive(awake);
                if (awake) Ignite();
                if (Light != null) Light.enabled = awake;
                if (Crackle != null) { if (awake) Crackle.Play(); else Crackle.Pause(); }
            }
            Warm();    // the warmth keeps ticking whether this one is asleep or not
        }
        private void Warm()
        {
            var c = Character.localCharacter;
            if (c == null || c.data.dead) return;
            var d = c.Center - transform.position;
            // Accepts the player only within Radius, and only between 1 m below and 3.2 m above
            // the fireplace's pivot.
            if (d.sqrMagnitude > Radius * Radius || d.y < -1f || d.y > 3.2f) return;
            // d is not normalised, so this rejects a player more than 0.3 m behind the plane
            // through the fireplace, measured along its forward axis.
            if (Vector3.Dot(d, transform.forward) < -0.3f) return;   // not standing behind a fireplace
            var afflictions = c.refs.afflictions;
            var have = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold);
            if (have <= 0f) return;                                   // no cold to take off
            // Per tick at most 0.04 × 0.5 = 0.02 is removed. With 0.01 Cold left, only 0.01 is
            // taken, so the status never goes below zero and Warmed counts only what was really
            // removed.
            var gave = Mathf.Min(have, Warmth * Tick);
            afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Cold, gave);
            Warmed += gave;
        }

        // IInteractibleConstant: hold interact to cook the held item.
        private static bool Cookable(Character c) => c != null && c.data.currentItem != null
                                                  && c.data.currentItem.cooking != null && c.data.currentItem.cooking.canBeCooked;
        public bool IsInteractible(Character interactor) => Cookable(interactor);
        public void Interact(Character interactor)
        {
            if (!Cookable(interactor)) return;
            // One slot per fireplace: a later Interact replaces the remembered item.
            _cooking = interactor.data.currentItem;
            var cook = _cooking.GetComponent<ItemCooking>();
            if (cook != null) cook.StartCookingVisuals();   // the sizzle, on this end
        }
        public void Interact_CastFinished(Character interactor)
        {
            // Cooks only if the same interactor still holds the item that started the cast, so
            // swapping items mid-cast cooks nothing.
            if (_cooking != null && interactor != null && interactor.data.currentItem == _cooking)
            {
                var cook = _cooking.GetComponent<ItemCooking>();
                if (cook != null) cook.FinishCooking();     // it comes off cooked now
            }
            _cooking = null;
        }
        public void CancelCast(Character interactor)
        {
            if (_cooking != null)
            {
                var cook = _cooking.GetComponent<ItemCooking>();
                if (cook != null) cook.CancelCookingVisuals();
            }
            _cooking = null;
        }
        public void ReleaseInteract(Character interactor) { }
        public bool IsConstantlyInteractable(Character interactor) => Cookable(interactor);
        public float GetInteractTime(Character interactor) => CookTime;
        public bool holdOnFinish => false;
        public void HoverEnter() { }
        public void HoverExit() { }
        public Vector3 Center() => transform.position + Vector3.up * 0.5f;
        public Transform GetTransform() => transform;
        public string GetInteractionText() => LocalizedText.GetText("COOK", true);
        public string GetName() => "FIREPLACE";
    }
}
