namespace Gates.Desktop.Testing;

// Waits for a target and includes artifacts without another command round trip.
public sealed record RelayCapture(
    string ExpectTarget,
    int? TimeoutSeconds = null,
    bool? IncludeWeb = null,
    bool? IncludeOCR = null);
