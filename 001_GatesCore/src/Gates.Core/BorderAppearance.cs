using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Gates.Core;

/// <summary>
/// What the countdown's border is drawn as — a pure choice, decided apart from any
/// drawing (<c>CountdownBorder</c>), so what each look means can be checked without a
/// screen or a monitor to hand: which look is the rainbow, which animates, which
/// colour each fixed look is wearing, and how the whole lot is written down between runs.
/// </summary>
public sealed record BorderAppearance(
    BorderLook Look = BorderLook.Pill,
    bool AnimateRainbow = true)
{
    /// <summary>Out of the box the border is the pill, with the rainbow's animation switched on.</summary>
    public static readonly BorderAppearance Default = new(BorderLook.Pill, AnimateRainbow: true);

    /// <summary>The looks, in the order they read down the window's radio list.</summary>
    public static IReadOnlyList<BorderLook> Looks { get; } = Enum.GetValues<BorderLook>();

    /// <summary>Either of the two looks that are drawn in colour.</summary>
    public bool IsRainbow => Look is BorderLook.RainbowAround or BorderLook.RainbowStripes;

    /// <summary>The translucent pill across the top of the screen.</summary>
    public bool IsPill => Look == BorderLook.Pill;

    /// <summary>Nothing at all — the switch under the look.</summary>
    public bool IsOff => Look == BorderLook.Off;

    /// <summary>
    /// Whether the rainbow is moving right now: the rainbow only, the switch on (it is on
    /// by default and can be turned off), and never once the run is over — nothing keeps
    /// moving then, so the hours spent watching after the victory screen cost nothing.
    /// A run that has not started is frozen too: a rainbow is not a timer.
    /// </summary>
    public bool Animates(int? secondsRemaining) =>
        IsRainbow && AnimateRainbow
        && secondsRemaining is { } remaining and > 0 and <= AnimationSeconds;

    /// <summary>
    /// How many seconds before the clock runs out the rainbow starts to move — a
    /// number here because the window describes the animation to a screen reader with it,
    /// and because what the countdown is "below" belongs here rather than twice over.
    /// </summary>
    public const int AnimationSeconds = 30;

    /// <summary>
    /// The hue of each fixed look, written as its <c>#RRGGBB</c> colour, so the picker's
    /// choices and what the window is actually drawn in cannot drift apart.
    /// </summary>
    public static string? Hex(BorderLook look) => look switch
    {
        BorderLook.Amber => "#C4731C",
        BorderLook.Blue => "#2F6FD6",
        BorderLook.Purple => "#7B4FC9",
        BorderLook.Pink => "#D6479A",
        BorderLook.Green => "#3C9A4A",
        BorderLook.White => "#F4F6F5",
        _ => null, // the two rainbows: the colour comes from where it is, not the look
    };

    /// <summary>
    /// What a look is called in the picker. Named for the <i>set</i> (a band of every
    /// fixed colour) rather than for the hue at the point that happens to be drawn — the
    /// stripes' midpoint is yellow, and a menu swatch drawn green says so to nobody, least
    /// of all to someone who sees no colour at all.
    /// </summary>
    public static string Label(BorderLook look) => look switch
    {
        BorderLook.RainbowAround => "Rainbow around the screen",
        BorderLook.RainbowStripes => "Rainbow stripes",
        BorderLook.Pill => "Pill",
        BorderLook.Off => "Off",
        _ => look.ToString(),
    };

    /// <summary>
    /// <paramref name="turn"/> of a full run around the colour wheel, red by way of green,
    /// blue and back to red — 0 (or 1, either end) is red itself. All of it is of full
    /// brightness and full saturation: a wash that darkened or greyed at one
    /// stretch of wheel would not be the rainbow, it would be stripes of two rainbows.
    /// Both rainbows read from this, so the strip and everything around it cannot drift
    /// apart.
    /// </summary>
    public static (byte R, byte G, byte B) Hue(double turn)
    {
        // The clamp keeps the byte cast from wrapping should a value stray outside 0..1.
        byte Channel(double value) => (byte)Math.Round(Math.Clamp(value, 0, 1) * 255);

        // Wraps any turn, negative ones too, into [0, 1) so a full lap lands back on red: 1.25
        // becomes 0.25 and -0.25 becomes 0.75.
        turn -= Math.Floor(turn);
        // Six equal stretches of wheel, in each of which one channel ramps while the other two
        // hold. For example, turn 0.25 gives hue 1.5: stretch 1, fraction 0.5, so (0.5, 1, 0),
        // which is (128, 255, 0) after rounding.
        var hue = turn * 6;
        var fraction = hue - Math.Floor(hue);
        // After the wrap the stretch is 0 to 5; the last arm takes 5 and anything the
        // multiplication rounds past it.
        var (r, g, b) = (int)Math.Floor(hue) switch
        {
            0 => (1.0, fraction, 0.0),
            1 => (1 - fraction, 1.0, 0.0),
            2 => (0.0, 1.0, fraction),
            3 => (0.0, 1 - fraction, 1.0),
            4 => (fraction, 0.0, 1.0),
            _ => (1.0, 0.0, 1 - fraction),
        };

        return (Channel(r), Channel(g), Channel(b));
    }

    /// <summary>
    /// The look and the animation switch, between runs too: the pick is written down
    /// straight away — like the one before it, a body re-picks every run, and "which
    /// border will I have today" is not something that should reset.
    /// </summary>
    public string Serialize() => JsonSerializer.Serialize(new Saved(Look.ToString(), AnimateRainbow));

    /// <summary>
    /// Anything this cannot read back — missing, from a version with bolder ideas about
    /// what the picker holds — falls back: no text at all is what ships, an unknown look
    /// is the first look, a missing switch is on.
    /// </summary>
    public static BorderAppearance Parse(string? json)
    {
        // Null or blank text returns the default without calling the parser.
        if (string.IsNullOrWhiteSpace(json))
            return Default;

        try
        {
            // The JSON literal null deserializes to no record at all, which is treated like
            // missing text.
            if (JsonSerializer.Deserialize<Saved>(json) is not { } saved)
                return Default;

            // TryParse also accepts numeric text that names no look, so IsDefined is what turns
            // such a number into the enum's zero value. A switch absent from the file reads as on.
            return new(
                Enum.TryParse<BorderLook>(saved.Look, out var look) && Enum.IsDefined(look)
                    ? look : default,
                saved.AnimateRainbow ?? true);
        }
        catch (JsonException)
        {
            // Malformed text, or a field of the wrong type, throws here and falls back the same
            // way.
            return Default;
        }
    }

    /// <summary>The file, not the player: the names keep to the look's own name.</summary>
    private sealed record Saved(string? Look, bool? AnimateRainbow);
}
