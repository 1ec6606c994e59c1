/*
 * Serves a small HTTP/1.1 endpoint over a raw TcpListener, so that one approved machine on the
 * VM's network can drop test requests into a file mailbox and fetch their results. StartAsync
 * checks the bound address and the session file, then runs an accept loop. The loop hands each
 * connection, up to four at once, to a worker that parses one request, routes it through
 * HandleAsync and writes one response before closing. Requests become JSON files under the mailbox
 * inbox, while session state and results are read from its outbox. One shared cancellation source
 * closes the listener and the tracked client sockets; Stop, DisposeAsync or the session expiry
 * timer can fire it.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Gates.Desktop.Testing;

public sealed class UiTestHttpServer : IAsyncDisposable
{
    public const int Port = 47836;
    /// <summary>
    /// Compared against the text after "Bearer " in the Authorization header by ValidAuthorization.
    /// </summary>
    public const string TestingToken = "YOUR_TESTING_TOKEN";
    // The approved workspace; the test network is its /24. A test points it at a loopback address.
    public const string ClientSetting = "GATES_UI_TEST_CLIENT";
    /// <summary>
    /// The environment variable is read and parsed again on every access, so a change takes effect
    /// at the next check; text that is not an IP address makes IPAddress.Parse throw
    /// FormatException.
    /// </summary>
    internal static IPAddress AllowedClient =>
        IPAddress.Parse(Environment.GetEnvironmentVariable(ClientSetting) ?? "192.168.122.64");
    private readonly string mailbox;
    private readonly string sessionId;
    private readonly IPAddress localAddress;
    private readonly DateTimeOffset? expiresAt;
    private readonly TcpListener listener;
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Caps concurrent connections at four; AcceptAsync takes a slot without waiting, and each
    /// worker's finally block gives it back.
    /// </summary>
    private readonly SemaphoreSlim slots = new(4);
    /// <summary>
    /// Serializes POST /requests, so the existence checks and the file write and move for one
    /// request ID never interleave with another request's.
    /// </summary>
    private readonly SemaphoreSlim enqueue = new(1);
    /// <summary>
    /// Used only as a set of open clients, so CloseSockets can dispose them; the byte value is
    /// ignored.
    /// </summary>
    private readonly ConcurrentDictionary<TcpClient, byte> clients = new();
    /// <summary>
    /// Worker tasks, guarded by locking the list itself, because the accept loop adds to it while
    /// DisposeAsync takes a snapshot.
    /// </summary>
    private readonly List<Task> workers = [];
    /// <summary>
    /// Stays a completed task until StartAsync runs, so DisposeAsync can await it even when the
    /// server never started.
    /// </summary>
    private Task running = Task.CompletedTask;
    private bool started;
    private bool disposed;

    public UiTestHttpServer(
        string mailbox,
        string sessionId,
        IPAddress localAddress,
        DateTimeOffset? expiresAt)
    {
        // The mailbox must be fully qualified; it is then normalized by GetFullPath, and every
        // inbox and outbox path is built from it.
        if (!Path.IsPathFullyQualified(mailbox))
        {
            throw new ArgumentException("The test mailbox must have an absolute path.");
        }

        // The session ID must be exactly 32 lowercase hex characters; \A and \z also reject a
        // trailing newline.
        if (!Regex.IsMatch(sessionId, "\\A[a-f0-9]{32}\\z"))
        {
            throw new ArgumentException("A valid app test session is required.");
        }

        var bytes = localAddress.GetAddressBytes();
        var network = AllowedClient.GetAddressBytes();
        // The bind address must be IPv4, share its first three octets with the approved client,
        // not end in 0 or 255, and not be the client's own address. The family test comes first,
        // so an IPv6 address never reaches the octet comparisons.
        if (localAddress.AddressFamily != AddressFamily.InterNetwork ||
            bytes[0] != network[0] ||
            bytes[1] != network[1] ||
            bytes[2] != network[2] ||
            bytes[3] is 0 or 255 ||
            localAddress.Equals(AllowedClient))
        {
            throw new ArgumentException(
                $"Bind only to this Windows VM's explicit {network[0]}.{network[1]}.{network[2]}.x address.");
        }

        this.mailbox = Path.GetFullPath(mailbox);
        this.sessionId = sessionId;
        this.localAddress = localAddress;
        this.expiresAt = expiresAt;
        // ExclusiveAddressUse stops another socket from binding the same address and port
        // alongside this listener.
        listener = new TcpListener(localAddress, Port)
        {
            ExclusiveAddressUse = true,
        };
    }

    public async Task StartAsync()
    {
        // A listener is used for one run only: once started or cancelled it cannot be started
        // again.
        if (started || cancellation.IsCancellationRequested)
        {
            throw new InvalidOperationException(
                "This test connection has already started or stopped.");
        }

        // The constructor only checks the subnet; this confirms the address is really assigned to
        // a local network interface before binding.
        if (!NetworkInterface.GetAllNetworkInterfaces().Any(network =>
            network.GetIPProperties().UnicastAddresses.Any(address =>
                address.Address.Equals(localAddress))))
        {
            throw new InvalidOperationException(
                "The selected VM address is not assigned to this Windows PC.");
        }

        if (!await SessionIsActiveAsync(CancellationToken.None).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Start an app test session before connecting.");
        }

        // Checked after the awaited session read, because a Stop during that await must still
        // prevent the listener from starting.
        cancellation.Token.ThrowIfCancellationRequested();
        // Null when the session has no expiry; that skips both the expiry check and the timer
        // below.
        var remaining = expiresAt - DateTimeOffset.UtcNow;
        if (remaining is { } time && time <= TimeSpan.Zero)
        {
            throw new InvalidOperationException("The app testing session has expired.");
        }

        // The backlog of 4 matches the number of worker slots.
        listener.Start(4);
        started = true;
        // Registered after the listener starts, so the expiry timer or Stop closes the listener
        // and open clients; that ends the pending accept and any pending reads.
        cancellation.Token.Register(CloseSockets);
        if (remaining is { } delay)
        {
            cancellation.CancelAfter(delay);
        }

        running = AcceptAsync(cancellation.Token);
    }

    public void Stop()
    {
        if (disposed)
        {
            return;
        }

        // Cancel can raise ObjectDisposedException if the source is already disposed, so that case
        // is swallowed.
        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        // Also called directly because the cancellation callback is registered only after a
        // successful start.
        CloseSockets();
    }

    public async ValueTask DisposeAsync()
    {
        if (disposed)
        {
            return;
        }

        Stop();
        try
        {
            // The accept loop ends with cancellation or socket errors once the listener closes, so
            // those are expected and swallowed.
            await running.ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is OperationCanceledException or SocketException or ObjectDisposedException)
        {
        }

        Task[] activeWorkers;
        lock (workers)
        {
            activeWorkers = workers.ToArray();
        }

        // Workers are awaited before the semaphores are disposed, since each worker releases a
        // slot in its finally block.
        await Task.WhenAll(activeWorkers).ConfigureAwait(false);
        disposed = true;
        cancellation.Dispose();
        slots.Dispose();
        enqueue.Dispose();
    }

    /// <summary>
    /// Stopping the listener ends AcceptTcpClientAsync, and disposing each client aborts its
    /// worker's pending read or write.
    /// </summary>
    private void CloseSockets()
    {
        listener.Stop();
        foreach (var client in clients.Keys)
        {
            client.Dispose();
        }
    }

    private async Task AcceptAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            var client = await listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
            // Wait(0) never blocks: when all four slots are taken, the new connection is closed at
            // once with no response.
            if (!slots.Wait(0, CancellationToken.None))
            {
                client.Dispose();
                continue;
            }

            // Registered before the worker starts, so CloseSockets can reach a client that is
            // still being served.
            clients[client] = 0;
            var worker = ServeClientAsync(client, token);
            lock (workers)
            {
                // Completed workers are pruned on each accept, so the list holds only tasks that
                // may still be running.
                workers.RemoveAll(static task => task.IsCompleted);
                workers.Add(worker);
            }
        }
    }

    private async Task ServeClientAsync(TcpClient client, CancellationToken sessionToken)
    {
        // Each connection gets ten seconds in total for reading, handling and writing, and also
        // ends when the session token fires.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(sessionToken);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            using var stream = client.GetStream();
            var peer = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
            UiHttpResponse response;
            try
            {
                // Peers other than the approved client get a 403 before any of their bytes are
                // read.
                if (!peer.Equals(AllowedClient))
                {
                    response = Error(
                        403,
                        "This connection is limited to the approved workspace address.");
                }
                else
                {
                    var request = await ReadRequestAsync(stream, deadline.Token)
                        .ConfigureAwait(false);
                    response = await HandleAsync(request, peer, deadline.Token)
                        .ConfigureAwait(false);
                }
            }
            catch (UiHttpException exception)
            {
                // Protocol and file-limit errors raised as UiHttpException keep their own status
                // code and message.
                response = Error(exception.Status, exception.Message);
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or JsonException)
            {
                // An EndOfStreamException from a file that shrank while being read is an
                // IOException, so it also lands here as 500.
                response = Error(500, "The app test mailbox could not be read or written.");
            }

            // Cancellation or a socket failure skips the response entirely; the outer handler
            // swallows those.
            await WriteResponseAsync(stream, response, deadline.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is IOException or SocketException or OperationCanceledException or
                ObjectDisposedException)
        {
        }
        finally
        {
            // Runs once per accepted connection, which keeps the slot count balanced with the Wait
            // in AcceptAsync.
            clients.TryRemove(client, out _);
            client.Dispose();
            slots.Release();
        }
    }

    /// <summary>
    /// Routes one parsed request. The remote address is checked again because callers can reach
    /// this method without ServeClientAsync.
    /// </summary>
    internal async Task<UiHttpResponse> HandleAsync(
        UiHttpRequest request,
        IPAddress remote,
        CancellationToken token)
    {
        if (!remote.Equals(AllowedClient))
        {
            return Error(403, "This connection is limited to the approved workspace address.");
        }

        // Any Origin header, whatever its value, marks the request as coming from a browser page.
        if (request.Headers.ContainsKey("Origin"))
        {
            return Error(403, "Browser-origin requests are not accepted.");
        }

        // Host must be exactly the bind address and port, with no other spelling or hostname.
        if (!request.Headers.TryGetValue("Host", out var host) ||
            host != $"{localAddress}:{Port}")
        {
            return Error(400, "Host must match the selected VM address and port.");
        }

        if (!request.Headers.TryGetValue("Authorization", out var authorization) ||
            !ValidAuthorization(authorization))
        {
            return Error(401, "A valid app testing bearer token is required.");
        }

        // The session file is read again on each request, so ending the session in the outbox
        // takes effect without restarting the server.
        if (!await SessionIsActiveAsync(token).ConfigureAwait(false))
        {
            return Error(410, "The app testing session has stopped or expired.");
        }

        if (request.Method == "GET" && request.Path == "/session")
        {
            return Json(200, new { sessionId, expiresAt });
        }

        if (request.Method == "POST" && request.Path == "/requests")
        {
            UiRequest command;
            try
            {
                command = RequestParser.Parse(request.Body);
            }
            catch (Exception exception) when (
                exception is ArgumentException or JsonException)
            {
                return Error(400, exception.Message);
            }

            if (command.SessionId != sessionId)
            {
                return Error(409, "This request belongs to a different app testing session.");
            }

            // Inside the lock the session is checked once more, because another request may have
            // waited here while it ended.
            await enqueue.WaitAsync(token).ConfigureAwait(false);
            try
            {
                if (!await SessionIsActiveAsync(token).ConfigureAwait(false))
                {
                    return Error(410, "The app testing session has stopped or expired.");
                }

                var requestPath = Path.Combine(mailbox, "inbox", command.Id + ".json");
                EnsureNoLinks(requestPath);
                // Resending identical bytes under the same ID returns 202 again, so a client can
                // safely retry a POST.
                if (File.Exists(requestPath))
                {
                    var existing = await ReadFileAsync(requestPath, RequestParser.MaximumBytes, token)
                        .ConfigureAwait(false);
                    if (!existing.AsSpan().SequenceEqual(request.Body))
                    {
                        return Error(
                            409,
                            "This request ID was already used for different content.");
                    }
                }
                else
                {
                    // An outbox directory for the ID means the request was already processed, even
                    // if the inbox file is gone.
                    if (Directory.Exists(Path.Combine(mailbox, "outbox", command.Id)))
                    {
                        return Error(409, "This request ID already has app test results.");
                    }

                    // The body goes to a .upload file first and is renamed to .json only when
                    // complete, so a reader of the inbox never sees a partial request.
                    var temporary = Path.Combine(mailbox, "inbox", command.Id + ".upload");
                    EnsureNoLinks(temporary);
                    try
                    {
                        // CreateNew fails with IOException if the temporary file already exists;
                        // the finally block then deletes it.
                        using (var file = new FileStream(
                                   temporary,
                                   FileMode.CreateNew,
                                   FileAccess.Write,
                                   FileShare.None,
                                   4096,
                                   FileOptions.Asynchronous))
                        {
                            await file.WriteAsync(request.Body, token).ConfigureAwait(false);
                        }

                        token.ThrowIfCancellationRequested();
                        if (!await SessionIsActiveAsync(token).ConfigureAwait(false))
                        {
                            return Error(
                                410,
                                "The app testing session stopped before this request was queued.");
                        }

                        // File.Move without overwrite throws if the .json file appeared meanwhile,
                        // instead of replacing it.
                        File.Move(temporary, requestPath);
                    }
                    finally
                    {
                        // After a successful move there is nothing here to delete, and File.Delete
                        // does not throw on a missing file.
                        File.Delete(temporary);
                    }
                }

                return Json(202, new { id = command.Id, accepted = true });
            }
            finally
            {
                enqueue.Release();
            }
        }

        // Results are addressed by a 16 to 64 character lowercase hex ID and a file name of
        // letters, digits, underscores and hyphens with a json, jpg or png extension. Neither part
        // can contain a dot before the extension or a separator, so the path stays inside the
        // outbox.
        var result = Regex.Match(
            request.Path,
            "\\A/results/([a-f0-9]{16,64})/([a-zA-Z0-9][a-zA-Z0-9_-]*\\.(?:json|jpg|png))\\z");
        if (request.Method == "GET" && result.Success)
        {
            var path = Path.Combine(
                mailbox,
                "outbox",
                result.Groups[1].Value,
                result.Groups[2].Value);
            EnsureNoLinks(path);
            if (!File.Exists(path))
            {
                return Error(404, "This app test result is not ready or does not exist.");
            }

            var type = Path.GetExtension(path) switch
            {
                ".jpg" => "image/jpeg",
                ".png" => "image/png",
                _ => "application/json",
            };
            // 33,554,432 bytes is 32 × 1024 × 1024, a 32 MiB cap per result file.
            var bytes = await ReadFileAsync(path, 33_554_432, token).ConfigureAwait(false);
            return new UiHttpResponse(200, type, bytes);
        }

        return Error(404, "Unknown app test endpoint.");
    }

    private bool ValidAuthorization(string value)
    {
        // The length is checked first, so FixedTimeEquals always compares two byte arrays of equal
        // length.
        if (!value.StartsWith("Bearer ", StringComparison.Ordinal) ||
            value.Length != "Bearer ".Length + TestingToken.Length)
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(value["Bearer ".Length..]),
            Encoding.ASCII.GetBytes(TestingToken));
    }

    /// <summary>
    /// Active means not cancelled, not past the expiry given at construction, and
    /// outbox/session.json names this session ID with a null or future expiresAt. Any read, parse
    /// or size failure counts as inactive rather than an error.
    /// </summary>
    private async Task<bool> SessionIsActiveAsync(CancellationToken token)
    {
        if (cancellation.IsCancellationRequested || expiresAt is { } expiry &&
            DateTimeOffset.UtcNow >= expiry)
        {
            return false;
        }

        try
        {
            var bytes = await ReadFileAsync(
                    Path.Combine(mailbox, "outbox", "session.json"),
                    16_384,
                    token)
                .ConfigureAwait(false);
            using var document = JsonDocument.Parse(bytes);
            var currentExpiry = document.RootElement.GetProperty("expiresAt");
            return document.RootElement.GetProperty("sessionId").GetString() == sessionId &&
                (currentExpiry.ValueKind == JsonValueKind.Null ||
                    currentExpiry.GetDateTimeOffset() > DateTimeOffset.UtcNow);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException or
                KeyNotFoundException or FormatException or InvalidOperationException or
                UiHttpException)
        {
            return false;
        }
    }

    private void EnsureNoLinks(string path)
    {
        // Walks from the path up to the root, where GetDirectoryName returns null, rejecting any
        // existing component that is a reparse point.
        for (var current = path; current is not null; current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new UiHttpException(
                    403,
                    "Linked files and directories cannot be served by app testing.");
            }
        }
    }

    private async Task<byte[]> ReadFileAsync(string path, int maximum, CancellationToken token)
    {
        EnsureNoLinks(path);
        // The shared modes let other processes keep writing or deleting the file while it is read.
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            4096,
            FileOptions.Asynchronous);
        // The size limit is checked before allocating, so an oversized file never gets its buffer.
        if (stream.Length > maximum)
        {
            throw new UiHttpException(413, "This app test file exceeds its size limit.");
        }

        // ReadExactlyAsync throws EndOfStreamException if the file shrinks after its length was
        // taken.
        var bytes = new byte[checked((int)stream.Length)];
        await stream.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
        return bytes;
    }

    /// <summary>
    /// Reads one byte at a time until the blank line, so no body bytes are consumed with the
    /// headers; the body is then read by its exact Content-Length.
    /// </summary>
    internal static async Task<UiHttpRequest> ReadRequestAsync(
        Stream stream,
        CancellationToken token)
    {
        using var header = new MemoryStream();
        var next = new byte[1];
        var end = 0;
        while (end != 4)
        {
            // Checked before each read, so the header block, terminator included, is at most
            // 16,384 bytes.
            if (header.Length >= 16_384)
            {
                throw new UiHttpException(431, "HTTP headers exceed 16 KB.");
            }

            if (await stream.ReadAsync(next, token).ConfigureAwait(false) != 1)
            {
                throw new UiHttpException(400, "Incomplete HTTP headers.");
            }

            var value = next[0];
            // Only printable ASCII, tab, CR and LF pass; anything else ends the request.
            if (value is > 126 or < 32 &&
                value is not (9 or 10 or 13))
            {
                throw new UiHttpException(400, "HTTP headers must contain plain ASCII text.");
            }

            header.WriteByte(value);
            // Tracks progress through CR LF CR LF: end 0 or 2 expects CR, and 1 or 3 expects LF.
            // For "\r\n\r\r" the count goes 1, 2, 3; the last CR is not the expected LF but
            // restarts at 1.
            var expected = end is 0 or 2 ? (byte)13 : (byte)10;
            end = value == expected ? end + 1 : value == 13 ? 1 : 0;
        }

        // The header block ends in CR LF CR LF, so splitting leaves two empty strings at the end;
        // "GET / HTTP/1.1\r\n\r\n" gives ["GET / HTTP/1.1", "", ""].
        var lines = Encoding.ASCII.GetString(header.ToArray()).Split("\r\n");
        var first = lines[0].Split(' ');
        // The path keeps any query string, so "/session?x" passes here but matches no route and
        // gets a 404.
        if (first.Length != 3 ||
            first[0] is not ("GET" or "POST") ||
            first[2] != "HTTP/1.1" ||
            !first[1].StartsWith('/') ||
            first[1].Contains('\\') ||
            first[1].Contains('%') ||
            first[1].Contains("..") ||
            first[1].Contains('\n') ||
            first[1].Contains('\r'))
        {
            throw new UiHttpException(400, "Expected a supported HTTP/1.1 request path.");
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Skips the request line and the two trailing empty strings; an empty line anywhere else
        // has no colon and is rejected.
        foreach (var line in lines[1..^2])
        {
            var colon = line.IndexOf(':');
            // A bare CR or LF left inside a line after splitting is rejected, as is an empty or
            // non-token header name.
            if (colon <= 0 ||
                line[..colon].Any(static character =>
                    !char.IsAsciiLetterOrDigit(character) && character != '-') ||
                line.Contains('\n') ||
                line.Contains('\r'))
            {
                throw new UiHttpException(400, "Malformed HTTP header.");
            }

            // Duplicate names are detected case-insensitively, so "Host" and "host" together are
            // refused.
            if (!headers.TryAdd(line[..colon], line[(colon + 1)..].Trim()))
            {
                throw new UiHttpException(400, "Repeated HTTP headers are not accepted.");
            }

            if (headers.Count > 50)
            {
                throw new UiHttpException(431, "Too many HTTP headers.");
            }
        }

        if (headers.ContainsKey("Transfer-Encoding"))
        {
            throw new UiHttpException(
                400,
                "Chunked or transferred request bodies are not accepted.");
        }

        var length = 0;
        if (headers.TryGetValue("Content-Length", out var lengthText))
        {
            // NumberStyles.None accepts digits only, so signs, spaces and values beyond int range
            // all fail parsing.
            if (!int.TryParse(
                    lengthText,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out length) ||
                length < 0)
            {
                throw new UiHttpException(
                    400,
                    "Content-Length must be a nonnegative integer.");
            }
        }
        else if (first[0] == "POST")
        {
            throw new UiHttpException(411, "POST requests require Content-Length.");
        }

        if (length > RequestParser.MaximumBytes)
        {
            throw new UiHttpException(413, "Request body exceeds 64 KB.");
        }

        if (first[0] == "GET" && length != 0)
        {
            throw new UiHttpException(400, "GET requests cannot contain a body.");
        }

        // A GET or any request with a zero length allocates an empty body and reads nothing.
        var body = new byte[length];
        try
        {
            await stream.ReadExactlyAsync(body, token).ConfigureAwait(false);
        }
        catch (EndOfStreamException)
        {
            throw new UiHttpException(400, "Incomplete HTTP body.");
        }

        return new UiHttpRequest(first[0], first[1], headers, body);
    }

    private static async Task WriteResponseAsync(
        Stream stream,
        UiHttpResponse response,
        CancellationToken token)
    {
        // Statuses without a listed phrase, such as 500, get "Internal Server Error".
        var reason = response.Status switch
        {
            200 => "OK",
            202 => "Accepted",
            400 => "Bad Request",
            401 => "Unauthorized",
            403 => "Forbidden",
            404 => "Not Found",
            409 => "Conflict",
            410 => "Gone",
            411 => "Length Required",
            413 => "Content Too Large",
            431 => "Request Header Fields Too Large",
            _ => "Internal Server Error",
        };
        // Each connection carries one response, so Connection: close tells the client not to reuse
        // it.
        var header = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {response.Status} {reason}\r\n" +
            $"Content-Type: {response.ContentType}\r\n" +
            $"Content-Length: {response.Body.Length}\r\n" +
            "Connection: close\r\nCache-Control: no-store\r\n" +
            "X-Content-Type-Options: nosniff\r\n\r\n");
        await stream.WriteAsync(header, token).ConfigureAwait(false);
        await stream.WriteAsync(response.Body, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Error bodies are JSON objects with a single "error" string.
    /// </summary>
    private static UiHttpResponse Error(int status, string message) =>
        Json(status, new { error = message });

    private static UiHttpResponse Json(int status, object value) =>
        new(status, "application/json", JsonSerializer.SerializeToUtf8Bytes(value));
}

/// <summary>
/// One parsed request: the method is GET or POST, the path is checked but unescaped, header names
/// match case-insensitively, and the body is exactly Content-Length bytes.
/// </summary>
internal sealed record UiHttpRequest(
    string Method,
    string Path,
    IReadOnlyDictionary<string, string> Headers,
    byte[] Body);
