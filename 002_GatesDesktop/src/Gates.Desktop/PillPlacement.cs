using System.Text.Json;

namespace Gates.Desktop;

/// <summary>Where the pill sits on a monitor, independent of its size: the pill's centre as a share
/// of the monitor's width and its top as a share of the monitor's height.</summary>
internal sealed record PillSpot(double CentreX, double Top)
{
    /// <summary>Top centre, just clear of the edge.</summary>
    public static PillSpot Default { get; } = new(0.5, 0.01);

    public PillSpot Clamped() => new(Math.Clamp(CentreX, 0, 1), Math.Clamp(Top, 0, 1));
}

/// <summary>Places the pill for the app in front: where this person last dragged it over that app,
/// else where the service suggests for that app, else top centre. All lengths are in DIPs.</summary>
internal static class PillPlacement
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static IReadOnlyDictionary<string, PillSpot> _seeds = new Dictionary<string, PillSpot>();

    /// <summary>The service's suggested spots, by app (process name), from its "pillPositions" answer;
    /// null when the answer cannot be read. Spots that are no position at all are left out.</summary>
    public static Dictionary<string, PillSpot>? Parse(byte[] utf8Json)
    {
        try
        {
            if (JsonSerializer.Deserialize<Dictionary<string, PillSpot>>(utf8Json, Json) is not { } spots) return null;
            return spots
                .Where(item => item.Value is not null)
                .ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static void UseSeeds(IReadOnlyDictionary<string, PillSpot> seeds) => _seeds = seeds;

    public static PillSpot For(string? appKey, IReadOnlyDictionary<string, PillSpot> saved) =>
        appKey is null ? PillSpot.Default
        : saved.TryGetValue(appKey, out var spot) || _seeds.TryGetValue(appKey, out spot) ? spot
        : PillSpot.Default;

    /// <summary>The pill window's top-left for this spot on a monitor, kept wholly on that monitor.</summary>
    public static (double X, double Y) Place(PillSpot spot, double left, double top, double width, double height,
        double windowWidth, double windowHeight)
    {
        var x = left + spot.CentreX * width - windowWidth / 2;
        var y = top + spot.Top * height;
        return (Math.Clamp(x, left, Math.Max(left, left + width - windowWidth)),
                Math.Clamp(y, top, Math.Max(top, top + height - windowHeight)));
    }

    /// <summary>The spot a pill window at this top-left stands for on a monitor.</summary>
    public static PillSpot SpotAt(double windowLeft, double windowTop, double left, double top, double width,
        double height, double windowWidth) =>
        new PillSpot(
            width <= 0 ? 0.5 : (windowLeft + windowWidth / 2 - left) / width,
            height <= 0 ? 0 : (windowTop - top) / height).Clamped();
}
