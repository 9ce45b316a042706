/*
 * Reads back a synthetic slot profile. It checks the first station's x and that the front arrays
 * match in length. It also checks the wall at the middle, the lowest-wall fallback far outside the
 * profile, and station 10's shoreline, where dry does not pass water. Out-of-range stations give
 * NaN, landings exist, and the dock sits one past the shore front.
 */
using LostCity.Gen;

namespace LostCity.Tests;

public class SlotEndsTests
{
    [Fact]
    public void SyntheticProfileReadsBack()
    {
        var e = SlotEnds.Synthetic(-80f, 90f, 120f, -50f);
        Assert.Equal(-80f, e.X0);
        Assert.Equal(e.WallFront.Length, e.ShoreFront.Length);
        // The wall is lowest where no station is wider than a step from the span's middle.
        float wall = e.WallAt(0f, 0f);
        Assert.InRange(wall, 284f, 300f);
        Assert.True(e.WallMin <= wall && e.WallMin <= e.WallTypical);
        Assert.Equal(e.WallMin, e.WallAt(1000f, 1001f));
        Assert.True(e.Shoreline(10, out float water, out float waterY, out float dry));
        Assert.Equal(e.WaterLine[10], water);
        Assert.Equal(e.WaterLineY[10], waterY);
        Assert.True(dry <= water);
        Assert.False(e.Shoreline(-1, out water, out _, out _));
        Assert.True(float.IsNaN(water));
        Assert.True(float.IsNaN(e.WaterAt(e.WaterLine.Length)));
        Assert.NotEmpty(e.Landings);
        Assert.Equal(e.ShoreFront[10] + 1f, e.DockZ);
    }
}
