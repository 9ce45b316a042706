using System.IO;
using System.Linq;
using UnityEngine;

namespace LostCity.Tests;

public class StartTests
{
    [Fact]
    public void IslandGetsTheCity()
    {
        Play.Start();
        Play.Load("Level_17");
        var city = LostCity.Game.CityRuntime.Current;
        Assert.Equal("LostCity", city.Root.name);
        Assert.True(city.Root.transform.childCount > 0);
        Assert.True(File.Exists(Path.Combine(Play.Folder, "BepInEx", "config", Plugin.Id + ".cfg")));
    }
}
