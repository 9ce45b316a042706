using LostCity.Core;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace LostCity.Gen
{
    public sealed partial class Planner
    {
        // ------------------------------------------------------------------
        private enum Move { Hop, Long, Dive, Climb }
    }
}
