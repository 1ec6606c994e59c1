using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Gates.Desktop.Testing;

namespace Gates.Tests.Testing;

// The server on this machine's loopback: the setting makes 127.0.0.64 the approved workspace
// and 127.0.0.x the test network, so nothing here contacts the fixed VM addresses.
public class UiTestHttpServerTests : IAsyncLifetime {
    const string Session = "0123456789abcdef0123456789abcdef";
    const string Id = "00112233445566778899aabb";
    static readonly IPAddress Server = IPAddress.Loopback;
    static readonly IPAddress Client = IPAddress.Parse("127.0.0.64");
    readonly string mailbox = Directory.CreateTempSubdirectory("gates-ui-test").FullName;
    UiTestHttpServer server = null!;

    public async Task InitializeAsync() {
        Environment.SetEnvironmentVariable(UiTestHttpServer.ClientSetting, Client.ToString());
        Directory.CreateDirectory(Path.Combine(mailbox, "inbox"));
        WriteSession(DateTimeOffset.UtcNow.AddHours(1));
        server = new UiTestHttpServer(mailbox, Session, Server, null);
        await server.StartAsync();
    }

    public async Task DisposeAsync() {
        await server.DisposeAsync();
        Directory.Delete(mailbox, true);
    }

    [Fact]
    public async Task A_valid_request_is_queued_in_the_inbox_and_its_result_served_back() {
        string body = Request("""{"action":"read","window":{"automationId":"OverlayWindow"}}""");
        Assert.Equal(202, (await SendAsync("POST", "/requests", body)).Status);
        Assert.Equal(body, File.ReadAllText(Path.Combine(mailbox, "inbox", Id + ".json")));

        Directory.CreateDirectory(Path.Combine(mailbox, "outbox", Id));
        File.WriteAllText(Path.Combine(mailbox, "outbox", Id, "result.json"), """{"ok":true}""");
        Assert.Equal((200, """{"ok":true}"""), await SendAsync("GET", $"/results/{Id}/result.json"));
    }

    [Theory]
    [InlineData("token", 401)]
    [InlineData("client", 403)]
    [InlineData("malformed", 400)]
    [InlineData("expired", 410)]
    public async Task Refused_requests_get_their_status_and_queue_nothing(string fault, int status) {
        if (fault == "expired")
            WriteSession(DateTimeOffset.UtcNow.AddMinutes(-1));
        string body = Request(fault == "malformed" ? "" : """{"action":"inspect"}""");
        var response = await SendAsync("POST", "/requests", body,
            fault == "client" ? IPAddress.Loopback : Client, fault == "token" ? "wrong" : UiTestHttpServer.TestingToken);
        Assert.Equal(status, response.Status);
        Assert.Empty(Directory.GetFiles(Path.Combine(mailbox, "inbox")));
    }

    [Theory]
    [InlineData(31, "inspect", "Provide 1–30 steps.")]
    [InlineData(1, "drag", "Unknown action.")]
    public void RequestParser_refuses_too_many_steps_or_an_unknown_action(int count, string action, string message) {
        string body = Request(string.Join(',', Enumerable.Repeat($$"""{"action":"{{action}}"}""", count)));
        Assert.Equal(message, Assert.Throws<ArgumentException>(() => RequestParser.Parse(Encoding.UTF8.GetBytes(body))).Message);
    }

    void WriteSession(DateTimeOffset expiresAt) {
        Directory.CreateDirectory(Path.Combine(mailbox, "outbox"));
        File.WriteAllText(Path.Combine(mailbox, "outbox", "session.json"), JsonSerializer.Serialize(new { sessionId = Session, expiresAt }));
    }

    static string Request(string steps) => $$"""{"id":"{{Id}}","sessionId":"{{Session}}","steps":[{{steps}}]}""";

    static async Task<(int Status, string Body)> SendAsync(
        string method, string path, string body = "", IPAddress? from = null, string token = UiTestHttpServer.TestingToken) {
        using var client = new TcpClient(new IPEndPoint(from ?? Client, 0));
        await client.ConnectAsync(Server, UiTestHttpServer.Port);
        var stream = client.GetStream();
        byte[] content = Encoding.UTF8.GetBytes(body);
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"{method} {path} HTTP/1.1\r\nHost: {Server}:{UiTestHttpServer.Port}\r\nAuthorization: Bearer {token}\r\n" +
            $"Content-Length: {content.Length}\r\n\r\n").Concat(content).ToArray());
        string response = await new StreamReader(stream).ReadToEndAsync();
        return (int.Parse(response[9..12]), response[(response.IndexOf("\r\n\r\n") + 4)..]);
    }
}
