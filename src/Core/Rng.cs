/*
 * The seeded random stream: PCG32 (XSH-RR, 64-bit state, 32-bit output). Every random choice of the
 * generator and the game comes from one of these, built from the seed plus a stage name (For), so a stage
 * draws the same numbers on every machine whatever other stages do.
 */
namespace LostCity.Core
{
    public sealed class Rng
    {
        private const ulong Multiplier = 6364136223846793005UL;

        private ulong _state;
        private readonly ulong _inc;

        public Rng(ulong state, ulong inc)
        {
            _state = state;
            _inc = inc | 1;
        }

        public static Rng For(ulong seed, string stage, int index = 0)
        {
            ulong state = Hash.Mix(seed, Hash.Fnv1a64(stage), (ulong)(uint)index);
            ulong stream = Hash.Mix(state, Hash.Fnv1a64(stage), 0x5851F42D4C957F2DUL);
            var rng = new Rng(state, stream);
            rng.Next();
            return rng;
        }

        private uint Next()
        {
            ulong old = _state;
            _state = old * Multiplier + _inc;
            uint x = (uint)(((old >> 18) ^ old) >> 27);
            int rot = (int)(old >> 59);
            return (x >> rot) | (x << (-rot & 31));
        }

        // 24 random bits, so every value is exact in a float and 1 is never reached.
        public float Value() => (Next() >> 8) * (1f / 16777216f);

        public float Range(float min, float max) => min + (max - min) * Value();

        public int Range(int min, int max)
        {
            if (max <= min)
                return min;
            return min + (int)(((ulong)Next() * (ulong)(uint)(max - min)) >> 32);
        }

        public bool Chance(float p) => Value() < p;

        public T Pick<T>(params T[] items) => items[Range(0, items.Length)];
    }
}
