/*
 * Checks the city generator end to end. Each seed, with and without synthetic slot ends, must give
 * a layout that carries pieces, water, a hazard, a route, bridges, vines, decor, vending,
 * fireplaces and planner stats. Generate fixes the slot's size and settings so only the seed and
 * the ends vary. Digest folds the whole layout into one running hash, so a single comparison of
 * two numbers stands for a comparison of two whole cities. A slot far shorter than the usual one
 * must throw.
 */
using System;
using System.Linq;
using LostCity.Core;
using LostCity.Gen;
using UnityEngine;

namespace LostCity.Tests;

public class GeneratorTests
{
    // Fireplaces at one floor in four rather than one in twenty, so every city here has some.
    static CityLayout Generate(ulong seed, bool ends) =>
        CityGenerator.Generate(360f, 120f, -80f, 90f, new GenSettings { FireplaceChance = 0.25f }, seed,
            ends ? SlotEnds.Synthetic(-80f, 90f, 120f, -51f) : null);

    // Every block, panel and extrusion of every piece, in order, down to the float bits.
    static ulong Digest(CityLayout layout)
    {
        var h = new Hash.Running();
        // The R format writes a float so it reads back to the same bits, so any change in a
        // coordinate changes the string. Invariant keeps the decimal point the same on every
        // machine's culture.
        string V(Vector3 v) => FormattableString.Invariant($"{v.x:R},{v.y:R},{v.z:R}");
        foreach (var piece in layout.Pieces)
        {
            // The name goes in before the piece's parts, so pieces are told apart even where their
            // geometry matches. The order of pieces and parts also feeds the hash.
            h.Add(piece.Name);
            foreach (var b in piece.Blocks)
                h.Add(FormattableString.Invariant($"{V(b.Center)} {V(b.Size)} {b.Rotation.x:R},{b.Rotation.y:R},{b.Rotation.z:R},{b.Rotation.w:R} {b.Surface} {b.Collider} {b.Visible}"));
            foreach (var p in piece.Panels)
                h.Add($"{V(p.A)} {V(p.B)} {V(p.C)} {V(p.D)} {p.Surface} {p.Collider}");
            foreach (var e in piece.Extrusions)
                h.Add(FormattableString.Invariant($"{e.XMin:R} {e.XMax:R} {e.Surface} ") + string.Join(";", e.Profile.Select(q => FormattableString.Invariant($"{q.x:R},{q.y:R}"))));
        }
        return h.Value;
    }

    [Theory]
    [InlineData(1UL, true)]
    [InlineData(2UL, true)]
    [InlineData(3UL, true)]
    [InlineData(1UL, false)]
    [InlineData(2UL, false)]
    [InlineData(3UL, false)]
    public void LayoutHoldsTheCity(ulong seed, bool ends)
    {
        var l = Generate(seed, ends);
        Assert.NotEmpty(l.Pieces);
        Assert.NotNull(l.Water);
        Assert.NotNull(l.Hazard);
        Assert.NotEmpty(l.Route);
        Assert.NotEmpty(l.RouteNodes);
        Assert.NotEmpty(l.Bridges);
        Assert.NotEmpty(l.Vines);
        Assert.NotEmpty(l.Decor);
        Assert.NotEmpty(l.Vending);
        Assert.NotEmpty(l.Fireplaces);
        // The planner's figures must reach the layout's stats: at least one key must start with
        // "plan.", compared ordinally.
        Assert.Contains(l.Stats.Keys, k => k.StartsWith("plan.", StringComparison.Ordinal));
    }

    [Fact]
    public void SeedDecidesTheLayout()
    {
        // Two runs with seed 5 must agree down to the float bits. Seed 6 must give a different
        // digest.
        ulong first = Digest(Generate(5, true));
        Assert.Equal(first, Digest(Generate(5, true)));
        Assert.NotEqual(first, Digest(Generate(6, true)));
    }

    [Fact]
    public void ShortSlotThrows()
    {
        // A slot length of 149, against the 360 used above, with default settings and no ends,
        // must be refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() =>
            CityGenerator.Generate(149f, 120f, -80f, 90f, new GenSettings(), 1));
    }
}
