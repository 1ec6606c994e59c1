using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace Gates.Desktop.Testing;

// App.Testing: one UI test session at a time. Starting names the session in the mailbox, listens
// for the approved workspace and executes what it queues; Stop or the expiry ends all of it.
public sealed class UiTestSession
{
    private UiTestHttpServer? server;
    private CancellationTokenSource? session;

    public event Action? StateChanged;

    public bool IsRunning => server is not null;

    public string? Mailbox { get; private set; }

    public string? SessionId { get; private set; }

    public IPAddress? Address { get; private set; }

    public DateTimeOffset? ExpiresAt { get; private set; }

    public async Task StartAsync(string mailbox, IPAddress address, DateTimeOffset expiresAt)
    {
        Stop();
        var sessionId = RandomNumberGenerator.GetHexString(32, lowercase: true);
        var started = new UiTestHttpServer(mailbox, sessionId, address, expiresAt);
        try
        {
            Directory.CreateDirectory(Path.Combine(mailbox, "inbox"));
            Directory.CreateDirectory(Path.Combine(mailbox, "outbox"));
            await File.WriteAllBytesAsync(
                Path.Combine(mailbox, "outbox", "session.json"),
                JsonSerializer.SerializeToUtf8Bytes(new { sessionId, expiresAt }));
            await started.StartAsync();
        }
        catch
        {
            await started.DisposeAsync();
            throw;
        }

        var cancellation = new CancellationTokenSource();
        (server, session, Mailbox, SessionId, Address, ExpiresAt) =
            (started, cancellation, mailbox, sessionId, address, expiresAt);
        _ = new UiTestMailbox(mailbox, sessionId).RunAsync(cancellation.Token);
        _ = ExpireAsync(expiresAt - DateTimeOffset.UtcNow, cancellation.Token);
        StateChanged?.Invoke();
    }

    public void Stop()
    {
        if (server is not { } running)
        {
            return;
        }
        session!.Cancel();
        _ = running.DisposeAsync().AsTask();
        (server, session, SessionId, ExpiresAt) = (null, null, null, null);
        StateChanged?.Invoke();
    }

    private async Task ExpireAsync(TimeSpan remaining, CancellationToken token)
    {
        try
        {
            await Task.Delay(remaining, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        Stop();
    }
}
