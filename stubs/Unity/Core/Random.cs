// Stand-in for UnityEngine (Unity 6): Random, the engine's shared random numbers.
namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random s_Rng = new System.Random();

        public static float value => (float)s_Rng.NextDouble();

        /// <summary>
        /// NextDouble stays below 1, so maxInclusive comes out only through float rounding, while
        /// Unity counts it in the range.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)s_Rng.NextDouble() * (maxInclusive - minInclusive);

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return (int)(minInclusive + (long)(s_Rng.NextDouble() * ((long)maxExclusive - minInclusive)));
        }
    }
}
