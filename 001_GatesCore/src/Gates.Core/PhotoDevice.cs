namespace Gates.Core;

/// <summary>
/// A camera visible to the OS, with its identifier, kind and display name.
/// </summary>
public sealed record PhotoDevice(string Id, string Kind, string Name);
