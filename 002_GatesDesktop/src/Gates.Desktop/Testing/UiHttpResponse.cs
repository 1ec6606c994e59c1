namespace Gates.Desktop.Testing;

internal sealed record UiHttpResponse(int Status, string ContentType, byte[] Body);

internal sealed class UiHttpException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}
