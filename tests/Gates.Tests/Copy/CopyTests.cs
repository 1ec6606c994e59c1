using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Gates.Core;
using static Gates.Tests.Core.PolicyFixture;

namespace Gates.Tests.Copy;

/// Tests that read or swap Vocabulary.Current run in this collection, alone.
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class VocabularyCollection {
    public const string Name = "Vocabulary";
}

[Collection(VocabularyCollection.Name)]
public class CopyTests {
    // A placeholder left unfilled, or a dotted path that came back as itself.
    static readonly Regex Unworded = new(@"\{\w+\}|(^|\s)[a-z]\w*(\.[\w-]+)+");
    static readonly DateTimeOffset Now = At("16:00");
    static readonly string[] Zones = [.. SendTask.DueZones, "sleep"];
    static readonly string[] Fields = ["name", "spoken", "closed"];

    // Every GatesCopy member that shows words, called with every mix of the values below.
    [Fact]
    public void Every_text_GatesCopy_shows_has_wording_with_its_placeholders_filled() {
        Vocabulary.Use(Vocabulary.Bundled);
        List<string> unworded = [];
        void Check(string call, object? text) {
            if (text is string words && Unworded.IsMatch(words)) unworded.Add($"{call} => \"{words}\"");
        }

        var nullability = new NullabilityInfoContext();
        foreach (var type in typeof(GatesCopy).GetNestedTypes().Prepend(typeof(GatesCopy))) {
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Static)) {
                var value = property.GetValue(null);
                if (value is null or "" or IReadOnlyList<string> { Count: 0 }) unworded.Add(property.Name + " is empty");
                foreach (var item in value as IReadOnlyList<string?> ?? [value as string]) Check(property.Name, item);
            }
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                         .Where(method => !method.IsSpecialName && (method.ReturnType == typeof(string) || method.ReturnType.IsAssignableTo(typeof(ITuple))))) {
                var calls = method.GetParameters().Aggregate(new[] { Array.Empty<object?>() }.AsEnumerable(),
                    (sets, parameter) => sets.SelectMany(set => Values(parameter, nullability).Select(value => set.Append(value).ToArray())));
                var shown = 0;
                foreach (var arguments in calls) {
                    object? result;
                    try {
                        result = method.Invoke(null, arguments);
                    }
                    catch (TargetInvocationException failed) when (failed.InnerException is InvalidOperationException) {
                        continue; // a time the member needs was left out
                    }
                    shown++;
                    foreach (var text in result is ITuple tuple ? Enumerable.Range(0, tuple.Length).Select(i => tuple[i]) : [result])
                        Check($"{type.Name}.{method.Name}({string.Join(", ", arguments)})", text);
                }
                if (shown == 0) unworded.Add(method.Name + " was never shown");
            }
        }

        // Words a fallback would otherwise hide, and words read outside GatesCopy.
        unworded.AddRange(Zones.Where(zone => GatesCopy.ZoneName(zone) == zone).Select(zone => $"zones.{zone}.name"));
        unworded.AddRange(Groups.All.Where(group => !Groups.IsRetired(group))
            .SelectMany(group => Fields.Where(field => GatesCopy.GroupText(group, field, null) is null).Select(field => $"groups.{group}.{field}")));
        Assert.All(new[] { Groups.Grid, Groups.HeldByTasks, Groups.Classifiable, [Groups.Schoolwork, Groups.DefaultGrantGroup, Groups.OpensAllWhenOpen] },
            ids => Assert.Subset(Groups.All.ToHashSet(), ids.ToHashSet()));
        foreach (var minutes in new[] { 15, 5, 1, 0 }) Check($"ladder sound {minutes}", WarningLadder.Step(minutes, "play")?.Sound);
        foreach (var key in new[] { "copy.why", "copy.closedChip", "copy.waitingForRules", "snooze.explain", "snooze.explainSpent" }) Check(key, Vocabulary.T(key));

        Assert.True(unworded.Count == 0, string.Join("\n", unworded));
    }

    // The values callers pass, by type; strings by what the parameter names.
    static IEnumerable<object?> Values(ParameterInfo parameter, NullabilityInfoContext nullability) {
        var type = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;
        var name = parameter.Name!.ToLowerInvariant();
        IEnumerable<object?> values = type == typeof(string) ? name switch {
                _ when name.Contains("timezone") || name == "zone" && parameter.Member.DeclaringType == typeof(GatesCopy.Own) => ["UTC"],
                "zone" => Zones,
                "template" => ["school-day", "weekend", "vacation"],
                "cluster" or "group" => [.. Groups.All, "windows", "tempo"],
                "field" => Fields,
                _ when name.Contains("reason") => ["doNow", "afterSchool", "letsTalk", "crashLoop", "Bedtime started"],
                _ => ["Sam", ""],
            }
            : type == typeof(DateTimeOffset) && name == "now" ? [Now]
            : type.IsEnum ? Enum.GetValues(type).Cast<object?>()
            : Samples.TryGetValue(type, out var samples) ? samples
            : throw new KeyNotFoundException($"No sample {type.Name} for {parameter.Member.Name}({parameter.Name})");
        return nullability.Create(parameter).WriteState == NullabilityState.Nullable ? values.Append(null) : values;
    }

    static readonly Dictionary<Type, object[]> Samples = SamplesByType();

    static Dictionary<Type, object[]> SamplesByType() {
        var asked = new AccessRequest(AccessRequestState.Pending, Now.AddMinutes(-5), Now.AddMinutes(5), Now);
        var approved = asked with { State = AccessRequestState.Approved };
        var chore = new ChoreOccurrence("1", "Dishes", Now.AddHours(-1)) { Zone = "school", Holds = ["play", "social"] };
        var off = new PasswordScreenTimeOff(Now.AddHours(-1), Now.AddMinutes(45), Now.AddHours(1));
        var build = new ClientUpdate(ClientUpdateState.BelowMinimum, "19041", 19045, 22631);
        var window = new OwnZoneWindow("homework", "Homework", "2025-03-10", Now.AddHours(1), Now.AddHours(2), OwnChoice.Cover, Now.AddMinutes(50), Now.AddHours(1));
        var plan = new OwnPlan("1", "1", "Plan", "UTC", Now, [window], "Mum");
        var reminders = Enumerable.Range(1, 11).Select(i => new DeviceReminder($"{i}", "chore", Now, "2025-03-03", [], $"Task {i}", "")
            { DueAt = Now.AddMinutes(i == 1 ? 30 : 15), Level = "timeSensitive" }).ToArray();
        string[][] lists = [[], ["banned"], ["play"], ["play", "social", "video"]];
        return new() {
            [typeof(int)] = [0, 1, 2, 5, 15, 125, .. ReminderPlan.Starts.Cast<object>()],
            [typeof(bool)] = [true, false],
            [typeof(TimeSpan)] = [TimeSpan.Zero, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(125)],
            [typeof(DateTimeOffset)] = [.. new[] { -72, -24, -2, 0, 1, 24, 72 }.Select(hours => (object)Now.AddHours(hours))],
            [typeof(IReadOnlyList<string>)] = lists,
            [typeof(IEnumerable<string>)] = lists,
            [typeof(Posture)] = [Posture.Open, Posture.Counted, Posture.Shut],
            [typeof(ScheduleWindow)] = [new ScheduleWindow("1", "afterSchool", "After school", "weekend", "2025-03-08", Now, Now, Now, false, new Dictionary<string, Posture>(), [], true)],
            [typeof(AccessRequest)] = [asked, asked with { At = Now }, asked with { ExpiresAt = Now }, approved, approved with { Minutes = 15, Cluster = "play" },
                approved with { Minutes = 15, UnavailableReason = "Bedtime started." }, approved with { UnavailableReason = "Bedtime started" },
                asked with { State = AccessRequestState.Declined }, asked with { State = AccessRequestState.Declined, DeclineReason = "Dinner first" }],
            [typeof(ChoreOccurrence)] = [chore, chore with { State = ChoreState.Excused }, chore with { State = ChoreState.Done, DoneAt = Now }, chore with { State = ChoreState.Done }],
            [typeof(IReadOnlyList<ChoreOccurrence>)] = [new[] { chore }, new[] { chore, chore with { Id = "2" } }, new[] { chore, chore with { Id = "2", Zone = "dinner" } }],
            [typeof(ChoreCommitment)] = [new ChoreCommitment("1", "", "17:00"), .. Zones.Select(zone => new ChoreCommitment("1", zone, null!))],
            [typeof(ExcuseRequest)] = [.. Enum.GetValues<ExcuseRequestState>().Select(state => new ExcuseRequest("1", "1", "2025-03-03", state, Now, "letsTalk"))],
            [typeof(PhotoDevice)] = [.. new[] { "ipados", "ios", "android" }.Select(kind => new PhotoDevice("1", kind, "Sam"))],
            [typeof(PasswordScreenTimeOff)] = [off, off with { ReturnAt = null }],
            [typeof(WindowsUpdateNotice)] = [.. Enum.GetValues<WindowsUpdatePhase>().Select(phase => new WindowsUpdateNotice("22631", WindowsUpdatePriority.Mandatory, Now.AddHours(2), phase))],
            [typeof(WindowsUpdateCheck)] = [new WindowsUpdateCheck(true, null, false), new WindowsUpdateCheck(false, null, false)],
            [typeof(ClientUpdate)] = [build, build with { State = ClientUpdateState.Behind }],
            [typeof(Unlock)] = [.. new[] { "today", "tomorrow", "Friday" }.Select(day => new Unlock(UnlockState.OpensAt, Now, "dinner", "Dinner", day))],
            [typeof(IReadOnlyList<DeviceReminder>)] = [reminders, reminders[..6], reminders[1..4], reminders.Select(item => item with { DueAt = Now }).ToArray()],
            [typeof(OwnZoneWindow)] = [window, window with { Choice = OwnChoice.Remind }, window with { Choice = OwnChoice.Quiet }, window with { ReminderAt = null }, window with { CoverAt = null }],
            [typeof(OwnPlan)] = [plan, plan with { ParentName = null }],
            [typeof(OwnPauseOutlook)] = [new OwnPauseOutlook(Now.AddHours(1), null, null), new OwnPauseOutlook(Now.AddHours(1), window, window),
                new OwnPauseOutlook(Now.AddHours(1), window, window with { ReminderAt = Now.AddDays(1) })],
            [typeof(DashboardSnapshot)] = [Snapshot(Now), Snapshot(Now, Chore("dishes", "17:00", "play"))],
            [typeof(CompiledPolicy)] = [Policy],
        };
    }

    [Fact]
    public void A_served_copy_replaces_the_bundled_one_and_a_malformed_one_is_refused() {
        var served = Vocabulary.TryParse("""{ "copy": { "appName": "Zeitschleusen", "windowTitle": "{kid} · Zeitschleusen" } }"""u8.ToArray(), "v2", "de");
        Assert.NotNull(served);
        Assert.Null(Vocabulary.TryParse("""{ "copy": { "appName": """u8.ToArray(), "v3", "de"));
        Assert.Null(Vocabulary.TryParse("""["copy"]"""u8.ToArray(), "v4", "de"));
        try {
            Vocabulary.Use(served);
            Assert.Equal("v2", Vocabulary.Current.ETag);
            Assert.Equal("Zeitschleusen", GatesCopy.AppName);
            Assert.Equal("Sam · Zeitschleusen", GatesCopy.WindowTitle("Sam"));
        }
        finally {
            Vocabulary.Use(Vocabulary.Bundled);
        }
        Assert.NotEqual("v2", Vocabulary.Current.ETag);
        Assert.Equal(Vocabulary.Bundled.Text("copy.appName"), GatesCopy.AppName);
    }
}
