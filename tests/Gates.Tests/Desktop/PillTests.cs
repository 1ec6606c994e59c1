using System.Text;
using Gates.Desktop;

namespace Gates.Tests.Desktop;

public class PillTests
{
    [Fact]
    public void The_pill_goes_where_it_was_left_else_where_the_service_suggests_else_top_centre()
    {
        var seeds = PillPlacement.Parse(Encoding.UTF8.GetBytes("""{ "game.exe": { "centreX": 0.8, "top": 0.5 }, "bad": null }"""));
        Assert.Equal(new PillSpot(0.8, 0.5), Assert.Single(seeds!).Value);
        Assert.Null(PillPlacement.Parse(Encoding.UTF8.GetBytes("not json")));
        PillPlacement.UseSeeds(seeds!);
        var left = new Dictionary<string, PillSpot> { ["GAME.EXE"] = new(0.2, 0.3) };
        Assert.Equal(new PillSpot(0.2, 0.3), PillPlacement.For("GAME.EXE", left));
        Assert.Equal(new PillSpot(0.8, 0.5), PillPlacement.For("Game.exe", left));
        Assert.Equal(PillSpot.Default, PillPlacement.For(null, left));
        Assert.Equal((1720.0, 1040.0), PillPlacement.Place(new PillSpot(1, 1), 0, 0, 1920, 1080, 200, 40));
        Assert.Equal((2300.0, 540.0), PillPlacement.Place(PillPlacement.SpotAt(2300, 540, 1920, 0, 1920, 1080, 200), 1920, 0, 1920, 1080, 200, 40));
    }

    [Fact]
    public void Turning_the_pill_off_is_kept_and_a_damaged_file_keeps_it_on()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "pill.json");
        new PillPreferences(path).SetEnabled(false);
        Assert.False(new PillPreferences(path).Enabled);
        File.WriteAllText(path, "{ not json");
        Assert.True(new PillPreferences(path).Enabled);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData("true", true)]
    [InlineData("false", false)]
    [InlineData("torn", false)]
    public void Safe_rendering_is_off_until_chosen_and_on_when_the_file_is_unreadable(string? saved, bool composition)
    {
        Assert.Equal(composition, CompositionPreferences.Parse(saved));
    }
}
