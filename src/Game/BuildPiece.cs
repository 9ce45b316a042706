/*
 * Builds a networked wooden pad or ramp from its instantiation data and keeps a static list of the
 * pieces that are enabled. The Photon instantiate callback or Start calls Build, whichever comes
 * first. Build reads and clamps the rise, then creates a child deck holding the full-size
 * collider, with the mesh on a child under it. Update then scales that mesh up to full size, and
 * Edges reports the piece's open edges from its transform and rise.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace LostCity.Game;

/// <summary>
/// A wooden piece a player builds: a flat pad (Rise 0) or a ramp rising up to 4.5 m. It is
/// instantiated over the network with its rise as instantiation data, builds its deck collider and
/// mesh when it arrives, and grows the mesh in with a small bounce and a build sound.
/// </summary>
public sealed class BuildPiece : MonoBehaviour, IPunInstantiateMagicCallback
{
    /// <summary>Rise in metres: 0 for the pad, up to 4.5 for a ramp.</summary>
    public float Rise;
    /// <summary>
    /// Set by Build and checked on entry, so only the first of the Photon callback and Start builds
    /// the piece.
    /// </summary>
    public bool Built;

    /// <summary>The mesh that grows in; the collider is built at once so nobody falls through it.</summary>
    private Transform _visual;
    /// <summary>
    /// Grow progress from 0 to 1 while the mesh scales in; -1 means no grow is running.
    /// </summary>
    private float _grow = -1f;

    /// <summary>
    /// Maintained by OnEnable and OnDisable, so a disabled piece drops out and rejoins when it is
    /// enabled again.
    /// </summary>
    internal static readonly List<BuildPiece> Live = new();

    internal Vector3 Origin => transform.position;
    internal Vector3 Forward => transform.forward;
    internal Vector3 Center => FortniteMilk.CenterOf(Origin, Forward, Rise);

    public void OnPhotonInstantiate(PhotonMessageInfo info)
    {
        Build(info.photonView != null ? info.photonView.InstantiationData : null);
    }

    private void Start()
    {
        // Covers pieces the callback never reached; with no PhotonView the data is null and the
        // piece becomes a flat pad.
        if (!Built) Build(GetComponent<PhotonView>()?.InstantiationData);
    }

    // The registry of pieces in the scene follows enable and disable.
    private void OnEnable() { if (!Live.Contains(this)) Live.Add(this); }

    private void OnDisable() => Live.Remove(this);

    private void Build(object[] data)
    {
        if (Built) return;
        Built = true;
        Rise = 0f;
        if (data != null && data.Length >= 1)
        {
            // Any value Convert cannot turn into a float, such as a non-numeric string, throws and
            // leaves a flat pad, as missing data does.
            try { Rise = System.Convert.ToSingle(data[0]); }
            catch (System.Exception) { Rise = 0f; }
        }
        // Example: a rise of 7 becomes 4.5, and a negative rise becomes 0.
        Rise = Mathf.Clamp(Rise, 0f, 4.5f);

        int layer = Layers.Map;
        float length = FortniteMilk.DeckLength(Rise);

        // Collider on the deck, the mesh on a child of it so it can grow without moving the collider.
        var deck = new GameObject("Deck") { layer = layer };
        deck.transform.SetParent(transform, false);
        deck.transform.rotation = FortniteMilk.DeckRotation(transform.forward, Rise);
        var col = deck.AddComponent<BoxCollider>();
        // With its centre 0.15 down and half the length forward, the box's top is the deck surface
        // and it spans 0 to length from the piece's origin.
        col.center = new Vector3(0f, -0.15f, length * 0.5f);
        col.size = new Vector3(6f, 0.3f, length);
        var ground = CityRuntime.Current?.Frame?.GroundMaterial;
        if (ground != null) col.sharedMaterial = ground;

        var visual = new GameObject("Mesh") { layer = layer };
        visual.transform.SetParent(deck.transform, false);
        visual.AddComponent<MeshFilter>().sharedMesh = FortniteMilk.MeshFor(Rise);
        var mats = FortniteMilk.Wood();
        var mr = visual.AddComponent<MeshRenderer>();
        if (mats != null) mr.sharedMaterials = mats;
        _visual = visual.transform;

        _grow = 0f;
        // Starting at 0.85 matches what Update computes at t = 0, so the first grow frame does not
        // jump.
        _visual.localScale = Vector3.one * 0.85f;
        FortniteMilk.BuildSound()?.Play(Center);
    }

    private void Update()
    {
        if (_grow < 0f || _visual == null) return;
        // Dividing by 0.18 makes the grow last 0.18 s whatever the frame rate.
        _grow += Time.deltaTime / 0.18f;
        float t = Mathf.Clamp01(_grow);
        float bounce = 1f + Mathf.Sin(t * Mathf.PI) * 0.06f;
        // Example at t = 0.5: the ease-out 1 - 0.25 = 0.75 gives 0.9625, and the bounce of 1.06
        // makes that about 1.02, so the mesh overshoots slightly before it settles at 1.
        _visual.localScale = Vector3.one * Mathf.Lerp(0.85f, 1f, 1f - (1f - t) * (1f - t)) * (t < 1 ? bounce : 1f);
        if (t >= 1f) { _visual.localScale = Vector3.one; _grow = -1f; }
    }

    /// <summary>
    /// The open edges of this piece, each a point and its outward direction: the back and the front,
    /// and for a flat pad both sides as well.
    /// </summary>
    internal void Edges(List<(Vector3, Vector3)> edges)
    {
        Vector3 origin = Origin;
        Vector3 facing = Forward;
        // For a piece facing +z this is +x, so the side edges lie 3 m either side of the centre
        // line, matching the 6 m collider width.
        Vector3 across = Vector3.Cross(Vector3.up, facing).normalized;
        edges.Add((origin, -facing));
        // Raised by the rise, so for a ramp the front edge is at the top of the slope.
        edges.Add((origin + facing * 6f + Vector3.up * Rise, facing));
        if (Rise == 0f)
        {
            edges.Add((origin + facing * 3f + across * 3f, across));
            edges.Add((origin + facing * 3f - across * 3f, -across));
        }
    }
}
