namespace Gates.Core;

/// <summary>
/// The line at the top of the page: one verdict, at a glance.
///
/// <para>Kept free of colour and icons. <see cref="Tone"/> carries the meaning;
/// the window decides how that reads.</para>
/// </summary>
public sealed record StatusBand(BandTone Tone, string Eyebrow, string Title)
{
    /// <summary>
    /// Detail, Count, CountCaption and Note are optional. Each stays null unless set in an
    /// initializer, because the constructor requires only Tone, Eyebrow and Title.
    /// </summary>
    public string? Detail { get; init; }

    public string? Count { get; init; }

    public string? CountCaption { get; init; }

    public string? Note { get; init; }

    /// <summary>
    /// Whether the window offers a restart.
    /// </summary>
    public bool OffersRestart { get; init; }

    /// <summary>
    /// Whether the window offers turning Wi-Fi on.
    /// </summary>
    public bool OffersTurnOn { get; init; }

    /// <summary>
    /// Whether the band says that protection is off.
    /// </summary>
    public bool SaysProtectionOff { get; init; }

    /// <summary>
    /// The ids of the chores the band refers to.
    /// </summary>
    public IReadOnlyList<string> HoldingChoreIds { get; init; } = Array.Empty<string>();
}
