namespace Gates.Core;

/// <summary>
/// Identifies a server photo key.
/// </summary>
public sealed record ServerPhotoKey(string KeyId);
