/*
 * Each frame, checks whether the main camera is inside any active drown zone and, if so, shows a
 * haze rig parented to the camera plus a screen-space vignette canvas; otherwise it hides both.
 * Build creates both objects lazily on the first underwater frame, keeps them across scene loads
 * and starts them hidden. LateUpdate then resizes the slabs to the camera frustum and toggles
 * visibility only on change.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LostCity.Game;

/// <summary>
/// While the camera is inside a drown zone the whole view goes murky green — a haze of ~10
/// transparent quads at growing distances in front of the camera, with a vignette ring around
/// it. Quads, not fog or post — those hit stale cached shaders in exported builds.
/// </summary>
public sealed class UnderwaterView : MonoBehaviour
{
    private const int Slabs = 10;
    private readonly Transform[] _slab = new Transform[Slabs];
    private readonly float[] _dist = new float[Slabs];
    private readonly Material?[] _mat = new Material?[Slabs];
    private Texture2D? _tex;
    private static readonly Color Murk = new(0.17f, 0.27f, 0.19f, 0.20f);
    private Transform? _rig;
    private GameObject? _overlay;

    private void LateUpdate()
    {
        var cam = Camera.main;
        var underwater = false;
        if (Plugin.UnderwaterHaze.Value && cam != null)
            foreach (var p in DrownWater.Active)
                if (p != null && p.Covers(cam.transform.position)) { underwater = true; break; }

        // If Build fails because no shader is found, it has already disabled this component, so
        // nothing runs again.
        if (underwater && _rig == null && !Build()) return;
        if (_rig == null) { if (_overlay != null) _overlay.SetActive(false); return; }

        if (underwater)
        {
            // Passing false keeps each slab's local offset, so it stays at its forward distance
            // from the camera.
            if (_rig.parent != cam.transform) _rig.SetParent(cam.transform, false);
            // This is the tangent of half the vertical field of view; a 60° view gives about
            // 0.577.
            var half = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            for (var i = 0; i < Slabs; i++)
            {
                // The view height at distance d is 2·d·tan(fov/2), padded by 30%; for slab 0 at
                // d=1.1 and fov 60 this is about 1.65, and the width also gets the aspect ratio
                // and another 1.3 margin.
                var h = 2f * _dist[i] * half * 1.3f;
                _slab[i].localScale = new Vector3(h * cam.aspect * 1.3f, h, 1f);
            }
        }
        if (_rig.gameObject.activeSelf != underwater) _rig.gameObject.SetActive(underwater);
        if (_overlay.activeSelf != underwater) _overlay.SetActive(underwater);
    }

    private bool Build()
    {
        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
        if (shader == null) { Plugin.Log.LogWarning("Underwater haze: no transparent shader found."); enabled = false; return false; }

        if (_overlay != null) Destroy(_overlay);

        _rig = new GameObject("LostCity_UnderwaterHaze").transform;
        DontDestroyOnLoad(_rig.gameObject);
        for (var i = 0; i < Slabs; i++)
        {
            var s = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // Removes the collider so the haze quads don't take part in physics.
            Destroy(s.GetComponent<Collider>());
            s.name = "Slab" + i;
            s.layer = 0;
            s.transform.SetParent(_rig, false);
            // Distances grow geometrically from 1.1 to about 20 for slab 9.
            _dist[i] = 1.1f * Mathf.Pow(1.38f, i);
            s.transform.localPosition = new Vector3(0, 0, _dist[i]);
            // Nearer slabs get a higher render queue so they draw after and over farther ones, and
            // each slab has its own material.
            var m = new Material(shader) { color = Murk, renderQueue = 3990 - i };
            if (_mat[i] != null) Destroy(_mat[i]);
            _mat[i] = m;
            var r = s.GetComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            _slab[i] = s.transform;
        }

        _overlay = new GameObject("LostCity_UnderwaterVignette", typeof(Canvas), typeof(CanvasScaler));
        DontDestroyOnLoad(_overlay);
        var canvas = _overlay.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A negative sorting order places this canvas beneath overlay canvases at the default
        // order 0.
        canvas.sortingOrder = -50;
        var v = new GameObject("Vignette", typeof(RectTransform), typeof(RawImage));
        v.transform.SetParent(_overlay.transform, false);
        var rt = (RectTransform)v.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        var img = v.GetComponent<RawImage>();
        if (_tex != null) Destroy(_tex);
        _tex = Vignette(128);
        img.texture = _tex;
        img.raycastTarget = false;

        _rig.gameObject.SetActive(false);
        _overlay.SetActive(false);
        return true;
    }

    private static Texture2D Vignette(int size)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        var px = new Color32[size * size];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                // Maps pixel centres into the range -1 to 1.
                float dx = (x + 0.5f) / size * 2 - 1, dy = (y + 0.5f) / size * 2 - 1;
                // Dividing by √2 makes the corners reach r≈1.
                var r = Mathf.Sqrt(dx * dx + dy * dy) / 1.41421f;
                // Alpha rises smoothly from 0.10 at the centre to 0.70 at the corners, starting at
                // r 0.3.
                var a = 0.10f + 0.6f * Mathf.SmoothStep(0.3f, 1f, r);
                px[y * size + x] = new Color32(20, 38, 28, (byte)(a * 255));
            }
        tex.SetPixels32(px);
        // Uploads without mipmaps and drops the CPU-side copy, so the pixels can no longer be read
        // back.
        tex.Apply(false, true);
        return tex;
    }
}
