using System.Text.Json.Nodes;
using Gates.Core;
using Gates.Desktop;
using Gates.Desktop.Testing;
using Gates.Stubs;

namespace Gates.Tests.Pipe;

// The desktop's pipe code with the stand-in for the Time Gates service (stubs/GatesService) as its peer.
public sealed class PipeTests : IAsyncLifetime
{
    private static readonly string SampleState = Path.Combine(AppContext.BaseDirectory, "sample-state.json");
    private readonly string _pipeName = "GatesTests" + Guid.NewGuid().ToString("N")[..12];
    private readonly string _state = Path.GetTempFileName();
    private readonly CancellationTokenSource _stop = new();
    private Task _service = Task.CompletedTask;

    public Task InitializeAsync()
    {
        File.Copy(SampleState, _state, true);
        _service = new GatesService(_state, _pipeName).RunAsync(_stop.Token);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        _stop.Cancel();
        await _service;
        File.Delete(_state);
    }

    [Fact]
    public async Task SendAsync_reads_the_status_into_LocalResponse()
    {
        var response = await new GatesPipeClient(_pipeName).SendAsync(new { command = "snapshot" });

        Assert.True(response is { Ok: true, Paired: true, CurrentCluster: "play" });
        Assert.Equal("Sam", response.Snapshot!.KidName);
        Assert.Equal("feed-cat", response.Snapshot.ChoreHolding("play")?.Id);
        Assert.Equal(GateReason.Chores, response.Decision!.Reason);
    }

    [Fact]
    public async Task The_status_carries_a_relay_command_until_its_result_comes_back()
    {
        var state = JsonNode.Parse(File.ReadAllText(_state))!;
        state["relayCommands"] = new JsonArray(new JsonObject { ["sequence"] = 7, ["action"] = "log" });
        File.WriteAllText(_state, state.ToJsonString());
        var pipe = new GatesPipeClient(_pipeName);

        var command = (await pipe.SendAsync(new { command = "snapshot" })).RelayCommand;
        var accepted = await pipe.SendAsync(new { command = "relayResult", sequence = 7L, result = new Dictionary<string, object?> { ["text"] = "the log" } });

        Assert.Equal(new RelayCommand(7, "log"), command);
        Assert.True(accepted.Ok);
        Assert.Null((await pipe.SendAsync(new { command = "snapshot" })).RelayCommand);
    }

    [Fact]
    public async Task CollectAsync_merges_the_service_log_with_the_desktops_own()
    {
        var mine = "pipe test " + Guid.NewGuid().ToString("N");
        DesktopLog.Information("Gates.Tests", mine);

        var log = await DesktopLog.CollectAsync(new GatesPipeClient(_pipeName), TimeSpan.FromHours(1), false, 256 * 1024);

        Assert.Contains("GatesService: command log", log);
        Assert.Contains(mine, log);
    }

    [Fact]
    public async Task CollectAsync_without_the_service_keeps_the_desktops_own_with_a_warning()
    {
        var mine = "pipe test " + Guid.NewGuid().ToString("N");
        DesktopLog.Information("Gates.Tests", mine);

        var log = await DesktopLog.CollectAsync(new GatesPipeClient(_pipeName + "Gone"), TimeSpan.FromHours(1), false, 256 * 1024);

        Assert.Contains("The service's log could not be read", log);
        Assert.Contains(mine, log);
    }

    // DesktopUsage has its own client on the service's pipe, so this stand-in takes that name.
    [Fact]
    public async Task Record_reaches_the_service()
    {
        using var stop = new CancellationTokenSource();
        var service = new GatesService(SampleState).RunAsync(stop.Token);
        var log = "";
        DesktopUsage.Record(UsageBeacons.LogOpen);
        for (var tries = 0; tries < 50 && !log.Contains("usage " + UsageBeacons.LogOpen); tries++)
        {
            await Task.Delay(100);
            log = (await new GatesPipeClient().SendAsync(new { command = "log", hours = 1, errorsOnly = false, maxBytes = 65536 })).Log ?? "";
        }
        stop.Cancel();
        await service;

        Assert.Contains("usage " + UsageBeacons.LogOpen, log);
    }
}
