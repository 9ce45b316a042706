/*
 * Checks the planner apart from the generator. Across seeds, with and without synthetic ends, a
 * plan must be solvable from the terrace spot to the plateau spot, and its finale chain bridge
 * must reach the plateau. No building may list a door twice, and a second run must give the same
 * stats count and notes. A second part checks how the ends are taken: ends with no landings are
 * dropped, and otherwise a landing sets the plateau and the wall.
 */
using System.Linq;
using LostCity.Gen;

namespace LostCity.Tests;

public class PlannerTests
{
    static CityPlan Plan(ulong seed, bool ends) =>
        new Planner(360f, 120f, -80f, 90f, new GenSettings(), seed, ends ? SlotEnds.Synthetic(-80f, 90f, 120f, -51f) : null).Run();

    [Theory]
    [InlineData(1UL, true)]
    [InlineData(2UL, true)]
    [InlineData(3UL, true)]
    [InlineData(4UL, false)]
    public void PlanIsSolvableAndRepeatable(ulong seed, bool ends)
    {
        var p = Plan(seed, ends);
        Assert.NotEmpty(p.Buildings);
        Assert.NotEmpty(p.Spots);
        Assert.NotEmpty(p.Edges);
        // The notes are joined as the failure message, so an unsolvable plan shows the planner's
        // own account.
        Assert.True(p.Solvable, string.Join("\n", p.Notes));
        Assert.Equal(p.TerraceSpot, p.SolutionSpots.First());
        Assert.Equal(p.PlateauSpot, p.SolutionSpots.Last());
        // Every edge must point at an existing spot index.
        Assert.All(p.Edges, e => Assert.InRange(e.To, 0, p.Spots.Count - 1));
        Assert.Contains(p.Bridges, b => b.Finale && b.Chain && b.SpotB == p.PlateauSpot);
        // Stairs and distractors open no bay that already holds a door.
        Assert.All(p.Buildings, b => Assert.Equal(b.Doors.Count, b.Doors.Distinct().Count()));

        var again = Plan(seed, ends);
        // Repeatability is judged by the stats count and the exact notes, not by comparing every
        // member.
        Assert.Equal(PlanStats.Count(p), PlanStats.Count(again));
        Assert.Equal(p.Notes, again.Notes);
    }

    [Fact]
    public void PlanGetsItsDock()
    {
        var p = Plan(5, false);
        Assert.NotEmpty(p.Stones);
        Assert.DoesNotContain("water path: no way through the streets to the entry", p.Notes);
    }

    [Fact]
    public void EndsWithoutLandingsAreIgnored()
    {
        var ends = SlotEnds.Synthetic(-80f, 90f, 120f, -51f);
        ends.Landings.Clear();
        var planner = new Planner(360f, 120f, -80f, 90f, new GenSettings(), 9, ends);
        // With the landings cleared, Ends is null, the plateau is the 120 passed in, and WallAt
        // gives the flat ZWall.
        Assert.Null(planner.Ends);
        Assert.Equal(120f, planner.Plateau);
        Assert.Equal(planner.ZWall, planner.WallAt(-10f, 10f));
        Assert.True(planner.Run().Solvable);
    }

    [Fact]
    public void LandingSetsThePlateau()
    {
        var ends = SlotEnds.Synthetic(-80f, 90f, 120f, -51f);
        var planner = new Planner(360f, 120f, -80f, 90f, new GenSettings(), 9, ends);
        Assert.Same(ends, planner.Ends);
        Assert.Contains(planner.Landing, ends.Landings);
        // The plateau height comes from the chosen landing's y, and the wall from the ends' lowest
        // wall.
        Assert.Equal(planner.Landing.y, planner.Plateau);
        Assert.Equal(ends.WallMin, planner.ZWall);
    }
}
