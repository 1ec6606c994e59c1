/*
 * Sends one JSON message over a local named pipe and reads one JSON line back as a LocalResponse,
 * then hands its group variant to GatesCopy. Each call opens a new connection under one shared
 * timeout.
 */
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using Gates.Core;

namespace Gates.Desktop;

public sealed class GatesPipeClient(string pipeName = "GatesScreenTime")
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan LocalRequestTimeout = TimeSpan.FromSeconds(20);

    public async Task<LocalResponse> SendAsync(object message, CancellationToken cancellationToken = default)
    {
        using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source cancels on the caller's token or after 20 seconds, covering connect,
        // write and read together.
        requestTimeout.CancelAfter(LocalRequestTimeout);

        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(1500, requestTimeout.Token);
        // Disposing the pipe on timeout stops pending reads or writes that might not observe the
        // token.
        using var timeoutRegistration = requestTimeout.Token.Register(pipe.Dispose);
        // leaveOpen stops the writer and reader from closing the pipe, which the outer using owns.
        await using var writer = new StreamWriter(pipe, leaveOpen: true);
        using var reader = new StreamReader(pipe, leaveOpen: true);
        await writer.WriteLineAsync(JsonSerializer.Serialize(message, JsonOptions).AsMemory(), requestTimeout.Token);
        await writer.FlushAsync(requestTimeout.Token);
        var line = await reader.ReadLineAsync(requestTimeout.Token) ?? throw new IOException("The Time Gates service closed the connection");
        var response = JsonSerializer.Deserialize<LocalResponse>(line, JsonOptions) ?? throw new IOException("The Time Gates service returned an empty response");
        // When the response has no snapshot, variant is null and the lambda returns that null.
        var variant = response.Snapshot?.Policy.GroupVariant;
        GatesCopy.UseGroupVariant(() => variant);
        return response;
    }
}
