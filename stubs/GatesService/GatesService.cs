using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using Gates.Core;

namespace Gates.Stubs;

/// <summary>
/// The stand-in for the Time Gates Windows service (see Program.cs). Its state is the file's LocalResponse;
/// the snapshot in it is held as the core's <see cref="DashboardSnapshot"/>, its clock starts at the
/// snapshot's <c>serverTime</c> when the file is read and runs on with real time, and the decision is
/// always worked out, never read from the file.
/// What a message changes lives in memory until the file is written again.
/// </summary>
public sealed class GatesService(string statePath, string pipeName = GatesService.PipeName)
{
    public const string PipeName = "GatesScreenTime";

    /// <summary>How long a parent has to answer an ask here; the family server decides for real.</summary>
    private static readonly TimeSpan AskLasts = TimeSpan.FromMinutes(30);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _statePath = Path.GetFullPath(statePath);
    private readonly object _lock = new();
    private readonly List<LogEntry> _log = [];
    private JsonObject _state = new();
    private DashboardSnapshot? _snapshot;
    private DateTime _stateWritten;
    private TimeSpan _clockAhead;
    private readonly HashSet<long> _relayAnswered = [];

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        Log(LogSeverity.Information, $"Serving the pipe {pipeName} from {_statePath}");
        // The next instance listens before the connected one is served: on Linux, disposing the only
        // instance closes the socket, and a client connecting then is reset.
        var pipe = NewInstance();
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await pipe.WaitForConnectionAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            var connected = pipe;
            pipe = NewInstance();
            _ = ServeAsync(connected);
        }
        await pipe.DisposeAsync();
    }

    private NamedPipeServerStream NewInstance() => new(pipeName, PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        await using (pipe)
        {
            try
            {
                using var reader = new StreamReader(pipe, leaveOpen: true);
                await using var writer = new StreamWriter(pipe, leaveOpen: true);
                if (await reader.ReadLineAsync() is not { } line) return;
                string answer;
                lock (_lock) answer = Answer(line).ToJsonString(Json);
                await writer.WriteLineAsync(answer);
                await writer.FlushAsync();
            }
            catch (IOException)
            {
            }
        }
    }

    private JsonObject Answer(string line)
    {
        try
        {
            Reload();
            _snapshot = _snapshot?.At(DateTimeOffset.UtcNow + _clockAhead);
            var request = JsonNode.Parse(line) as JsonObject ?? throw new JsonException("A request is one JSON object");
            var command = Field<string>(request, "command");
            Log(LogSeverity.Information, "command " + command);
            if (command is "checkChore" or "snooze" or "safetyRelease" or "notifyParent" or "reminderPlan" or "allowedApps"
                    or "rejectParentSignIn" or "addOwnTask" or "archiveOwnTask"
                && _snapshot is null)
            {
                return Failed("This PC is not paired.");
            }
            return command switch
            {
                "snapshot" => Status(request["foreground"] as JsonObject),
                "checkChore" => CheckChore(_snapshot!, Field<string>(request, "choreId") ?? ""),
                "snooze" => Snooze(_snapshot!),
                "safetyRelease" => StartSafetyRelease(_snapshot!),
                "notifyParent" => NotifyParent(_snapshot!, request),
                "reminderPlan" => SaveReminderPlan(_snapshot!, request),
                "addOwnTask" => AddOwnTask(_snapshot!, SendTask.Read(JsonSerializer.SerializeToElement(request))),
                "archiveOwnTask" => ArchiveOwnTask(_snapshot!, Field<string>(request, "id")),
                "chorePhoto" => _state["chorePhoto"]?["id"]?.GetValue<string>() == Field<string>(request, "choreId")
                    ? Ok("chorePhoto")
                    : Ok(),
                "allowedApps" => AllowedApps(_snapshot!, Field<AppChoiceCandidate[]>(request, "candidates") ?? []),
                "rejectParentSignIn" => RejectParentSignIn(_snapshot!, Field<string>(request, "pairingId")),
                "screenTimeOff" => TestingAccess.CanDisable(Field<string>(request, "password"))
                    ? Protect(ProtectionMode.TestingDisabled, new PasswordScreenTimeOff(_snapshot?.ServerTime ?? DateTimeOffset.UtcNow, null, null))
                    : Failed("That password is not right."),
                "screenTimeOn" => Protect(ProtectionMode.Active, null),
                "webSignIn" => With(Ok(), "webSignInUrl", "https://portal.example/web-sign-in/" + Guid.NewGuid().ToString("N")),
                // The family server, Windows updates, the web console and the desktop's supervisor are not here.
                "refresh" or "installUpdate" or "checkForUpdates" or "feedback"
                    or "startPairing" or "websiteCode" or "desktopReady" or "desktopRestart" or "sessionEnding" => Ok(),
                "log" => With(Ok(), "log", RollingLog.Excerpt(_log,
                    DateTimeOffset.UtcNow.AddHours(-(Field<int?>(request, "hours") ?? 168)),
                    Field<bool>(request, "errorsOnly"), Field<int?>(request, "maxBytes") ?? 256 * 1024)),
                "usage" => Count(Field<string>(request, "feature")),
                "relayResult" => RelayResult(request),
                "pillPositions" => Ok("pillPositions"),
                "vocabulary" => Ok("vocabulary", "vocabularyTag", "vocabularyLanguage"),
                _ => Failed($"Unknown command: {command ?? "(none)"}"),
            };
        }
        catch (Exception error)
        {
            return Failed(error.Message);
        }
    }

    /// <summary>The whole state, with the snapshot brought to its own clock and the decision for the current group:
    /// the group the state's cluster maps file the app in front in, when the desktop names it.</summary>
    private JsonObject Status(JsonObject? foreground = null)
    {
        if (foreground is not null && Field<string>(foreground, "executable") is { } executable)
        {
            var classifier = AppClassifier.FromStatus(JsonSerializer.SerializeToElement(_state));
            _state["currentCluster"] = classifier.Classify(executable, Field<string>(foreground, "publisher") ?? "");
            _state["currentAppFiled"] = classifier.IsFiled(executable);
        }
        var answer = With((JsonObject)_state.DeepClone(), "ok", true);
        answer["error"] = null;
        (answer["chorePhoto"] as JsonObject)?.Remove("data"); // the picture itself comes with "chorePhoto"
        if (_snapshot is { } stored)
        {
            var snapshot = stored.At(stored.ServerTime);
            answer["snapshot"] = JsonSerializer.SerializeToNode(snapshot, Json);
            answer["decision"] = JsonSerializer.SerializeToNode(
                PolicyEvaluator.Evaluate(snapshot, Cluster, Mode, ReleaseUntil), Json);
        }
        answer["relayCommand"] = (_state["relayCommands"] as JsonArray ?? [])
            .FirstOrDefault(command => command is JsonObject relay && !_relayAnswered.Contains(Field<long>(relay, "sequence")))?.DeepClone();
        return answer;
    }

    private JsonObject CheckChore(DashboardSnapshot snapshot, string choreId)
    {
        var done = snapshot.WithChoreDone(choreId, snapshot.CheckDate(choreId), snapshot.ServerTime);
        if (ReferenceEquals(done, snapshot))
        {
            return Failed(snapshot.CanCheckOffHere(choreId) ? "That task is not waiting to be done." : "That task needs a photo.");
        }
        _snapshot = done;
        return Status();
    }

    private JsonObject Snooze(DashboardSnapshot snapshot)
    {
        var now = snapshot.ServerTime;
        var current = snapshot.Current;
        if (current.SnoozesRemaining <= 0 || SnoozeRules.Opportunity(current, Cluster, now, snapshot.Policy) is not { } context)
        {
            return Failed("No snooze is offered right now.");
        }
        var use = new SnoozeUse(now, now.AddMinutes(snapshot.Policy.SnoozeLengthMinutes), context with { Cluster = Cluster });
        _snapshot = snapshot with
        {
            Current = snapshot.Current with
            {
                SnoozesUsed = snapshot.Current.SnoozesUsed + 1,
                ActiveSnooze = new ActiveSnooze(use),
                LocalSnoozeHistory = [.. snapshot.Current.LocalSnoozeHistory, use],
            },
        };
        _state["snoozeUntil"] = use.Until;
        return Status();
    }

    private JsonObject StartSafetyRelease(DashboardSnapshot snapshot)
    {
        var (today, now) = (snapshot.DateKey, snapshot.ServerTime);
        var release = new SafetyReleaseState(today,
            SafetyRelease.PerDay - (Field<int?>(_state, "safetyReleasesLeftToday") ?? SafetyRelease.PerDay), ReleaseUntil);
        if (!SafetyRelease.CanStart(release, today, now, snapshot.Policy.SafetyReleaseAllowed))
        {
            return Failed(GatesCopy.SafetyReleaseUnavailable);
        }
        release = SafetyRelease.Start(release, today, now);
        _state["safetyReleaseUntil"] = release.Until;
        _state["safetyReleasesLeftToday"] = SafetyRelease.RemainingToday(release, today);
        return Status();
    }

    private JsonObject NotifyParent(DashboardSnapshot snapshot, JsonObject request)
    {
        var now = snapshot.ServerTime;
        var current = snapshot.Current;
        var ask = new NotifyParentAsk(
            Field<int?>(request, "minutes"),
            (Field<string[]>(request, "reasons") ?? []).Select(NotifyParentAsk.ParseReason).OfType<NotifyReason>().ToArray(),
            Field<string>(request, "note"),
            Field<string>(request, "suggestedGroup"),
            Field<string>(request, "appName"),
            Field<string>(request, "appExe"),
            Field<string>(request, "cluster")).Clean();
        var body = ask.Body(Field<string>(request, "requestId") ?? "", snapshot.Policy.KidId, snapshot.DeviceId, now,
            current.Window?.Zone ?? "", current.SnoozesUsed);
        Log(LogSeverity.Information, "For the family server: " + JsonSerializer.Serialize(body, Json));
        _snapshot = snapshot with
        {
            Requests = [.. snapshot.Requests, new AccessRequest(AccessRequestState.Pending, now, now + AskLasts, now)
            {
                Minutes = ask.Minutes,
                Cluster = ask.Cluster,
            }],
        };
        return Status();
    }

    private JsonObject SaveReminderPlan(DashboardSnapshot snapshot, JsonObject request)
    {
        var plan = ReminderPlan.Parse(JsonSerializer.SerializeToElement(new JsonObject { ["reminderPlan"] = request.DeepClone() }))!;
        _snapshot = snapshot with { ReminderPlan = plan with { Chosen = true, UpdatedAt = snapshot.ServerTime.ToString("o") } };
        return Ok();
    }

    /// <summary>The task as the family server would hand it back: one of the kid's own, due at its time
    /// today or at the start of today's zone it is due before.</summary>
    private JsonObject AddOwnTask(DashboardSnapshot snapshot, OwnTaskRequest? task)
    {
        if (task is null) return Failed("The task could not be read.");
        var due = task.DueTime is { } clock
            ? PolicyTime.At(snapshot.DateKey, clock, snapshot.Policy.TimeZoneIdentifier)
            : snapshot.Policy.Windows.FirstOrDefault(window => window.Zone == task.DueZone && window.DateKey == snapshot.DateKey)?.Start
                ?? snapshot.ServerTime;
        _snapshot = snapshot with
        {
            Chores = [.. snapshot.Chores, new ChoreOccurrence(task.Id, task.Title, due) { Zone = task.DueZone ?? "", AddedByKid = true }],
        };
        return Ok();
    }

    private JsonObject ArchiveOwnTask(DashboardSnapshot snapshot, string? id)
    {
        if (!snapshot.Chores.Any(chore => chore.AddedByKid && chore.Id == id)) return Failed("That is not a task you added.");
        _snapshot = snapshot with { Chores = [.. snapshot.Chores.Where(chore => !(chore.AddedByKid && chore.Id == id))] };
        return Ok();
    }

    private JsonObject AllowedApps(DashboardSnapshot snapshot, AppChoiceCandidate[] candidates)
    {
        var allowed = AppChoicePolicy.Allowed(candidates, AppClassifier.FromStatus(JsonSerializer.SerializeToElement(_state)),
            snapshot.Current, snapshot.ServerTime, Mode, snapshot.Policy, ReleaseUntil);
        return With(Ok(), "allowedApps", JsonSerializer.SerializeToNode(allowed, Json));
    }

    private JsonObject Count(string? feature)
    {
        if (!UsageBeacons.IsValidFeature(feature)) return Failed("Not a feature name.");
        Log(LogSeverity.Information, "usage " + feature);
        return Ok();
    }

    private JsonObject RejectParentSignIn(DashboardSnapshot snapshot, string? pairingId)
    {
        if (snapshot.ParentSignIn is not { } signIn || signIn.PairingId != pairingId) return Failed("No parent is signing in with that pairing.");
        _snapshot = snapshot with { ParentSignIn = null };
        return Ok();
    }

    /// <summary>Records a relay command's result or error; its command is not handed out again, even after the file is read anew.</summary>
    private JsonObject RelayResult(JsonObject request)
    {
        var sequence = Field<long>(request, "sequence");
        _relayAnswered.Add(sequence);
        Log(request["error"] is null ? LogSeverity.Information : LogSeverity.Warning,
            $"relay {sequence}: " + (request["result"] ?? request["error"])?.ToJsonString(Json));
        return Ok();
    }

    private JsonObject Protect(ProtectionMode mode, PasswordScreenTimeOff? passwordOff)
    {
        _state["protectionMode"] = (int)mode;
        _state["passwordOff"] = JsonSerializer.SerializeToNode(passwordOff, Json);
        return Ok();
    }

    private string Cluster => Field<string>(_state, "currentCluster") ?? "other";

    private ProtectionMode Mode => Field<ProtectionMode>(_state, "protectionMode");

    private DateTimeOffset? ReleaseUntil => Field<DateTimeOffset?>(_state, "safetyReleaseUntil");

    /// <summary>Reads the state file again when it was written since it was last read; a file that can't be read keeps the state before it.</summary>
    private void Reload()
    {
        var written = File.GetLastWriteTimeUtc(_statePath);
        if (written == _stateWritten) return;
        try
        {
            var state = JsonNode.Parse(File.ReadAllText(_statePath)) as JsonObject
                ?? throw new JsonException("The state is not a JSON object");
            _snapshot = state["snapshot"].Deserialize<DashboardSnapshot>(Json);
            _clockAhead = (_snapshot?.ServerTime ?? DateTimeOffset.UtcNow) - DateTimeOffset.UtcNow;
            _state = state;
            _stateWritten = written;
            Log(LogSeverity.Information, "Read the state from " + _statePath);
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            Log(LogSeverity.Warning, "The state file could not be read: " + error.Message);
        }
    }

    private static T? Field<T>(JsonObject message, string name) => message[name].Deserialize<T>(Json);

    private static JsonObject With(JsonObject answer, string name, JsonNode? value)
    {
        answer[name] = value;
        return answer;
    }

    /// <summary>Ok, with the named fields copied from the state.</summary>
    private JsonObject Ok(params string[] fromState)
    {
        var answer = new JsonObject { ["ok"] = true };
        foreach (var name in fromState)
        {
            answer[name] = _state[name]?.DeepClone();
        }
        return answer;
    }

    private JsonObject Failed(string error)
    {
        Log(LogSeverity.Warning, error);
        return new JsonObject { ["ok"] = false, ["error"] = error };
    }

    private void Log(LogSeverity severity, string message)
    {
        var entry = RollingLog.Entry(DateTimeOffset.UtcNow, severity, "GatesService", message);
        lock (_lock) _log.Add(entry);
        Console.Write(RollingLog.Format(entry));
    }
}
