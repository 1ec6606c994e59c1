namespace Gates.Desktop;

/// <summary>A chore photo sent from another device. The status carries it without its bytes; the
/// "chorePhoto" ask returns the same photo with <see cref="Data"/>.</summary>
public sealed record ChorePhotoView(string Id, string ChoreTitle, string DeviceName, DateTimeOffset SentAt, byte[]? Data = null);
