using System;
using System.Collections.Generic;

namespace Gates.Core;

/// <summary>
/// What taking part in the bounty board is carrying at the moment: how many bounties the
/// country shows a body right now, and which of the player's are running clocks.
/// </summary>
public sealed record BountyStatus(int AvailableCount, IReadOnlyList<HeldBounty> Mine)
{
    /// <summary>Before anything has been let, or with nothing of the player's to show.</summary>
    public static BountyStatus None { get; } = new(0, Array.Empty<HeldBounty>());
}
