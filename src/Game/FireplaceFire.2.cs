using LostCity.Core;
using UnityEngine;

namespace LostCity.Game;

/// <summary>
/// The fireplace is living fire. Starting from a random offset its light flares and dies down (a slow
/// noise wave plus quick flicker), so no two fires near you move in step, and the flames, light and
/// crackle are switched off outside <see cref="WakeDistance"/>. Standing in the radius in front of it
/// bleeds the cold off.
/// Cooking runs through <see cref="IInteractibleConstant"/>: holding a cookable item for
/// <see cref="CookTime"/> seconds cooks it.
/// </summary>
public sealed class FireplaceFire : MonoBehaviour, IInteractibleConstant
{
    public GameObject Flames;
    public Light Light;
    public AudioSource Crackle;
    public float Seed;
    public float CookTime = 5f;
    public float Warmth = 0.04f;
    public float Radius = 4.5f;
    const float WakeDistance = 55f;
    const float Tick = 0.5f;

    float _next;
    bool _awake = true;
    Item _cooking;

    void Start()
    {
        _next = Time.time + Random.value * Tick;
        Ignite();
        if (Crackle != null)
        {
            Crackle.Play();
        }
    }

    // Starts every particle loop under the flames that isn't already playing.
    void Ignite()
    {
        if (Flames == null)
        {
            return;
        }
        foreach (var ps in Flames.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (!ps.isPlaying)
            {
                ps.Play(false);
            }
        }
    }

    void Update()
    {
        if (_awake && Light != null)
        {
            // Noise picks the long rolls, a sine picks the snap: it never settles, and no fire but yours
            // matches it.
            Light.intensity = 1.5f * (0.82f + 0.18f * Mathf.PerlinNoise(Seed, Time.time * 2.3f) + 0.06f * Mathf.Sin(Time.time * 17f + Seed));
        }
        if (Time.time < _next)
        {
            return;
        }
        _next = Time.time + Tick;
        var cam = Camera.main;
        bool awake = cam == null || (cam.transform.position - transform.position).sqrMagnitude < WakeDistance * WakeDistance;
        if (awake != _awake)
        {
            _awake = awake;
            if (Flames != null)
            {
                Flames.SetActive(awake);
            }
            if (awake)
            {
                Ignite();
            }
            if (Light != null)
            {
                Light.enabled = awake;
            }
            if (Crackle != null)
            {
                if (awake)
                {
                    Crackle.Play();
                }
                else
                {
                    Crackle.Pause();
                }
            }
        }
        Warm();
    }

    /// <summary>
    /// Takes a share of the local player's cold away while they stand within the radius, at a sensible
    /// height and not behind the fireplace.
    /// </summary>
    void Warm()
    {
        var player = Character.localCharacter;
        if (player == null || player.data.dead)
        {
            return;
        }
        var rel = player.Center - transform.position;
        if (rel.sqrMagnitude > Radius * Radius || rel.y < -1f || rel.y > 3.2f)
        {
            return;
        }
        if (Vector3.Dot(rel, transform.forward) < -0.3f)
        {
            return;
        }
        var afflictions = player.refs.afflictions;
        float cold = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold);
        if (cold <= 0f)
        {
            return;
        }
        float amount = Mathf.Min(cold, Warmth * 0.5f);
        afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Cold, amount, false, false);
        Warmed += amount;
    }

    public static float Warmed;

    static bool Cookable(Character c) =>
        c != null
        && c.data.currentItem != null
        && c.data.currentItem.cooking != null
        && c.data.currentItem.cooking.canBeCooked;

    public bool IsInteractible(Character interactor) => Cookable(interactor);

    public void Interact(Character interactor)
    {
        if (!Cookable(interactor))
        {
            return;
        }
        _cooking = interactor.data.currentItem;
        var cooking = _cooking.GetComponent<ItemCooking>();
        if (cooking != null)
        {
            cooking.StartCookingVisuals();
        }
    }

    public void Interact_CastFinished(Character interactor)
    {
        if (_cooking != null && interactor != null && interactor.data.currentItem == _cooking)
        {
            var cooking = _cooking.GetComponent<ItemCooking>();
            if (cooking != null)
            {
                cooking.FinishCooking();
            }
        }
        _cooking = null;
    }

    public void CancelCast(Character interactor)
    {
        if (_cooking != null)
        {
            var cooking = _cooking.GetComponent<ItemCooking>();
            if (cooking != null)
            {
                cooking.CancelCookingVisuals();
            }
        }
        _cooking = null;
    }

    public void ReleaseInteract(Character interactor) { }
    public bool IsConstantlyInteractable(Character interactor) => Cookable(interactor);
    public float GetInteractTime(Character interactor) => CookTime;
    public bool holdOnFinish => false;
    public void HoverEnter() { } public void HoverExit() { }
    public Vector3 Center() => transform.position + Vector3.up * 0.5f;
    public Transform GetTransform() => transform;
    public string GetInteractionText() => LocalizedText.GetText("COOK", true);
    public string GetName() => "FIREPLACE";
}
