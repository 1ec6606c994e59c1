/*
 * Holds one immutable set of ladder settings: a list of minutes and three flags.
 */
using System.Collections.Generic;

namespace Gates.Core;

/// <summary>
/// Record equality compares Minutes by list reference, not by its elements.
/// </summary>
public sealed record LadderSettings(IReadOnlyList<int> Minutes, bool Voice, bool QuietVoiceInBedtime, bool Border);
