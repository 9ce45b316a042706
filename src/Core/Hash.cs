/*
 * Deterministic 64-bit hashing: FNV-1a over UTF-8 text, a mixer that folds several words into one, and a
 * running hash that takes values one after another. Nothing here depends on the runtime or the machine, so
 * the same input hashes the same everywhere (seeds shared between players are built from these).
 */
using System.Text;

namespace LostCity.Core
{
    public static class Hash
    {
        private const ulong Offset = 14695981039346656037UL;
        private const ulong Prime = 1099511628211UL;

        public static ulong Fnv1a64(string text)
        {
            ulong h = Offset;
            foreach (byte b in Encoding.UTF8.GetBytes(text))
            {
                h ^= b;
                h *= Prime;
            }
            return h;
        }

        public static ulong Mix(ulong a, ulong b, ulong c)
        {
            ulong h = Avalanche(a);
            h = Avalanche(h ^ b);
            return Avalanche(h ^ c);
        }

        // SplitMix64's finaliser.
        private static ulong Avalanche(ulong x)
        {
            x += 0x9E3779B97F4A7C15UL;
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
            x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
            return x ^ (x >> 31);
        }

        // FNV-1a over the values in the order they are added; each string ends with a 0 byte so that
        // "ab","c" and "a","bc" differ.
        public sealed class Running
        {
            private ulong _h = Offset;

            public ulong Value => _h;

            public void Add(string text)
            {
                foreach (byte b in Encoding.UTF8.GetBytes(text ?? ""))
                    Byte(b);
                Byte(0);
            }

            public void Add(int value)
            {
                uint v = (uint)value;
                for (int i = 0; i < 4; i++)
                    Byte((byte)(v >> (8 * i)));
            }

            private void Byte(byte b)
            {
                _h ^= b;
                _h *= Prime;
            }
        }
    }
}
