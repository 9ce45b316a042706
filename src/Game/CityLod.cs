/*
 * A distance gate on the city root that cuts the frame cost of the city. Four times a second it
 * switches off the renderers under the root that are far from the camera for their size (small
 * props soon, whole buildings never within the slot) and switches them on again as the camera
 * comes near. It only turns back on what it turned off itself, so a renderer another part hides
 * stays hidden. SetEnabled(false) shows everything again, for a comparison with the gate on.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LostCity.Game
{
    public sealed class CityLod : MonoBehaviour
    {
        /// <summary>Nothing is switched off closer than this.</summary>
        const float Near = 90f;
        /// <summary>Beyond Near, a renderer stays on out to this many times its radius.</summary>
        const float SizeRatio = 30f;
        const float Interval = 0.25f;

        static CityLod _current;
        static bool _enabled = true;

        readonly List<(Renderer renderer, Vector3 centre, float radius)> _gated = new List<(Renderer, Vector3, float)>();
        readonly HashSet<Renderer> _off = new HashSet<Renderer>();
        float _next;

        public static string Report
        {
            get
            {
                if (_current == null) return "no city";
                return $"{(_enabled ? "on" : "off")}: {_current._gated.Count} renderers gated, {_current._off.Count} switched off "
                    + $"(beyond {Near:F0} m and {SizeRatio:F0} times their radius)";
            }
        }

        public static void SetEnabled(bool on)
        {
            _enabled = on;
            if (_current == null) return;
            if (!on) _current.ShowAll();
            _current._next = 0f;
        }

        void OnEnable()
        {
            _current = this;
            _next = 0f;
        }

        void OnDisable()
        {
            ShowAll();
            if (_current == this) _current = null;
        }

        void Start()
        {
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled || r.GetComponentInParent<Birds.Flock>() != null) continue;
                Bounds b = r.bounds;
                _gated.Add((r, transform.InverseTransformPoint(b.center), b.extents.magnitude));
            }
        }

        void Update()
        {
            if (!_enabled || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + Interval;
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 eye = cam.transform.position;
            foreach (var g in _gated)
            {
                if (g.renderer == null) continue;
                float distance = Vector3.Distance(eye, transform.TransformPoint(g.centre)) - g.radius;
                bool far = distance > Mathf.Max(Near, g.radius * SizeRatio);
                if (far && !_off.Contains(g.renderer))
                {
                    if (!g.renderer.enabled) continue;
                    g.renderer.enabled = false;
                    _off.Add(g.renderer);
                }
                else if (!far && _off.Remove(g.renderer))
                {
                    g.renderer.enabled = true;
                }
            }
        }

        void ShowAll()
        {
            foreach (Renderer r in _off)
                if (r != null) r.enabled = true;
            _off.Clear();
        }
    }
}
