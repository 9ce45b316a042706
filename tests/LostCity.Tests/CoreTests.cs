/*
 * Checks the Core random stream and hashes. Rng.For must give the same draws for the same seed,
 * stage name and number, and different draws when the seed or name changes. Integer ranges must
 * exclude their max, float values must stay in range and Chance must obey 0 and 1. FNV-1a 64 must
 * hash known strings to fixed values, and Running and Mix must depend on order.
 */
using System.Linq;
using LostCity.Core;

namespace LostCity.Tests;

public class CoreTests
{
    [Fact]
    public void SameSeedAndStageGiveTheSameStream()
    {
        var a = Rng.For(42, "lots", 3);
        var b = Rng.For(42, "lots", 3);
        for (int i = 0; i < 100; i++)
            Assert.Equal(a.Range(0, 1000000), b.Range(0, 1000000));
        // Eight draws joined into one string, so a change in the stage name or the seed must show
        // up somewhere in the sequence.
        Assert.NotEqual(Draws(Rng.For(42, "lots", 3)), Draws(Rng.For(42, "chain", 3)));
        Assert.NotEqual(Draws(Rng.For(42, "lots", 3)), Draws(Rng.For(43, "lots", 3)));
    }

    static string Draws(Rng r) => string.Join(",", Enumerable.Range(0, 8).Select(_ => r.Range(0, 1000)));

    [Fact]
    public void IntRangeNeverReachesItsMax()
    {
        // The max is exclusive: 10000 draws of Range(0, 4) give only 0 to 3, and each of the four
        // must appear.
        var rng = Rng.For(7, "range");
        var seen = new bool[4];
        for (int i = 0; i < 10000; i++)
        {
            int v = rng.Range(0, 4);
            Assert.InRange(v, 0, 3);
            seen[v] = true;
        }
        Assert.All(seen, Assert.True);
        // An empty range returns its min.
        Assert.Equal(5, rng.Range(5, 5));
    }

    [Fact]
    public void ValueRangeAndChanceStayInRange()
    {
        // Built directly from two numbers rather than through Rng.For.
        var rng = new Rng(17, 0x5851F42D4C957F2DUL);
        for (int i = 0; i < 10000; i++)
        {
            float v = rng.Value();
            Assert.True(v >= 0f && v < 1f);
            float f = rng.Range(-2.5f, 3f);
            Assert.True(f >= -2.5f && f <= 3f);
            // Chance(0) must be false and Chance(1) true on every draw.
            Assert.False(rng.Chance(0f));
            Assert.True(rng.Chance(1f));
        }
        Assert.Contains(rng.Pick("a", "b", "c"), new[] { "a", "b", "c" });
    }

    [Fact]
    public void Fnv1a64MatchesTheReference()
    {
        Assert.Equal(0xcbf29ce484222325UL, Hash.Fnv1a64(""));
        Assert.Equal(0xaf63dc4c8601ec8cUL, Hash.Fnv1a64("a"));
        Assert.Equal(0x85944171f73967e8UL, Hash.Fnv1a64("foobar"));
        Assert.Equal(0xc66b11472aa042f4UL, Hash.Fnv1a64("LostCity"));
    }

    [Fact]
    public void RunningHashIsOrderSensitive()
    {
        // Same values in swapped order must change the hash, while the same order must repeat it.
        var a = new Hash.Running();
        a.Add("0.7.0");
        a.Add(7);
        var b = new Hash.Running();
        b.Add(7);
        b.Add("0.7.0");
        var c = new Hash.Running();
        c.Add("0.7.0");
        c.Add(7);
        Assert.NotEqual(a.Value, b.Value);
        Assert.Equal(a.Value, c.Value);
        Assert.NotEqual(Hash.Mix(1, 2, 3), Hash.Mix(3, 2, 1));
    }
}
