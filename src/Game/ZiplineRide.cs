/*
 * The ride down a zipline cable for the local scout. Once the scout holds a cable, it slides them
 * toward the downhill end, speeding up with the slope against a little air drag, stops them at
 * the end where they keep hanging until they let go, and keeps their stamina from dropping for as
 * long as they hold on. DevEnd, DevTopSpeed and DevMaxLag describe the last ride.
 */
using UnityEngine;

namespace LostCity.Game
{
    public static class ZiplineRide
    {
        /// <summary>"riding" during a ride; "arrived …" at the end; "let go …" when the scout let go first.</summary>
        public static string DevEnd = "";
        public static float DevTopSpeed;
        /// <summary>How far the scout's body trailed the ride point along the cable, at most.</summary>
        public static float DevMaxLag;

        const float Gravity = 9.81f;
        const float Drag = 0.004f;
        const float MaxSpeed = 22f;

        static ZiplineRope _rope;
        static float _speed, _stamina, _start;
        static bool _arrived;

        internal static void Step(ZiplineRope rope, JungleVine vine, Character c)
        {
            if (_rope != rope)
            {
                _rope = rope;
                _speed = 0f;
                _stamina = c.data.currentStamina;
                _start = Time.time;
                _arrived = false;
                DevEnd = "riding";
                DevTopSpeed = 0f;
                DevMaxLag = 0f;
            }
            Hold(c);

            float length = Mathf.Max(Vector3.Distance(rope.From, rope.To), 0.01f);
            float way = rope.Downhill > 0f ? 1f : -1f;
            float at = c.data.vinePercent;
            if (!_arrived)
            {
                float slope = Mathf.Abs(rope.Downhill) / length;
                _speed = Mathf.Min(MaxSpeed, _speed + (Gravity * slope - Drag * _speed * _speed) * Time.deltaTime);
                at = Mathf.Clamp01(at + way * _speed * Time.deltaTime / length);
                c.data.vinePercent = at;
                DevTopSpeed = Mathf.Max(DevTopSpeed, _speed);
                if (way > 0f ? at >= 1f : at <= 0f)
                {
                    _arrived = true;
                    _speed = 0f;
                    DevEnd = $"arrived after {Time.time - _start:F1} s";
                }
            }
            // Measured level, so that the body hanging below the cable does not count as lag.
            Vector3 along = rope.To - rope.From, behind = c.Center - vine.GetPosition(at, 1, 1);
            along.y = 0f;
            behind.y = 0f;
            if (along.sqrMagnitude > 1e-6f) DevMaxLag = Mathf.Max(DevMaxLag, Mathf.Abs(Vector3.Dot(behind, along.normalized)));
        }

        /// <summary>Ends the ride on this cable once the scout no longer holds it.</summary>
        internal static void Stop(ZiplineRope rope, Character c)
        {
            if (_rope != rope) return;
            _rope = null;
            if (!_arrived) DevEnd = $"let go at {(c != null ? c.data.vinePercent : 0f):F2}";
        }

        /// <summary>Riding costs no stamina: it never drops below where it was while holding on.</summary>
        internal static void Hold(Character c)
        {
            if (c.data.currentStamina < _stamina) c.data.currentStamina = _stamina;
            else _stamina = c.data.currentStamina;
        }
    }
}
