namespace Gates.Desktop;

/// <summary>A pairing request waiting for a parent: the phrase to match, the link to approve it at,
/// and when it runs out.</summary>
public sealed record PairingDisplay(string PairingId, string MatchPhrase, Uri VerificationUri, DateTimeOffset ExpiresAt);
