/*
 * Plain data records for a generated layout: statue, ivy and boulder placements, water volumes
 * with two-dimensional Min/Max bounds, and a box that tests whether a point lies inside it.
 */
using UnityEngine;

namespace LostCity.Gen
{
    public sealed class StatuePlan { public Vector3 Position; public int Building; }

    public sealed class WaterSpec
    {
        public float Level, BedY;
        public Vector2 Min, Max;
    }

    public sealed class WaterHazard
    {
        public float Top, Bottom;
        public Vector2 Min, Max;
    }

    public sealed class IvyPlan
    {
        public Vector3 Anchor, Dir;
        public float Length, Tilt, Roll;
        public bool Thorny, Across;
        public int Variant;
    }

    // A boulder's placement and extents.
    public sealed class Boulder
    {
        public Vector2 Half;
        public float Yaw;
        public Vector3 Top;
        public float Base;
        public float Dry;
        public float MaxRadius;
        public int Variant;
    }

    // An axis-aligned box with a strict containment test.
    public struct ShelterBox
    {
        public Vector3 Min, Max;
        public bool Contains(Vector3 p)
        {
            // Every comparison is strict, so a point exactly on a face counts as outside: with
            // Min.x 0 and Max.x 2, x of 1 passes but 0 or 2 fails. A box whose Min equals Max on
            // any axis contains nothing.
            return p.x > Min.x && p.x < Max.x && p.y > Min.y && p.y < Max.y
                && p.z > Min.z && p.z < Max.z;
        }
    }
}
