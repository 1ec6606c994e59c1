using System.Globalization;
using System.Text.Json;
using Gates.Core;

namespace Gates.Tests.Core;

public class ErrorReportTests
{
    static readonly DateTimeOffset At = DateTimeOffset.Parse("2025-03-03T10:00:00+01:00", CultureInfo.InvariantCulture);

    [Fact]
    public void A_failure_log_becomes_a_bounded_report_and_the_reply_reads_back()
    {
        var entry = ErrorReportProtocol.FromLog(new LogEntry(At, LogSeverity.Critical, "[pipe]", "  boom  ", "at Gates"), "2041", "Windows 11");
        Assert.Equal(new ErrorReportEntry(At.ToUniversalTime(), "critical", "Time Gates", "boom", "at Gates", "2041", "Windows 11"), entry);

        var clipped = ErrorReportProtocol.FromLog(new LogEntry(At, LogSeverity.Error, new string('s', 70), new string('m', 600)), "b", "os");
        Assert.Equal(("error", 60, 500, '…', null), (clipped.Level, clipped.Source.Length, clipped.Message.Length, clipped.Message[^1], clipped.Detail));
        Assert.Equal("(no message)", ErrorReportProtocol.FromLog(new LogEntry(At, LogSeverity.Error, "Pipe", " "), "b", "os").Message);
        Assert.Equal(("", "sign-in token=[redacted]&page=1 for [redacted], Bearer [redacted]"),
            (LogRedactor.Redact(null), LogRedactor.Redact("sign-in token=abc123&page=1 for sam@example.org, bearer eyJ.x-y")));
        Assert.Equal("\"password\": \"[redacted]\"", RollingLog.Entry(At, LogSeverity.Error, "Pipe", "\"password\": \"hunter2\"").Message);

        var body = JsonDocument.Parse(JsonSerializer.Serialize(ErrorReportProtocol.Body(Enumerable.Repeat(clipped, 30)))).RootElement;
        Assert.Equal(25, body.GetArrayLength());
        Assert.Equal(["at", "level", "source", "message", "buildID", "os"], body[0].EnumerateObject().Select(property => property.Name));

        Assert.Equal(new ErrorReportReply("err_7", 2, 1, 9),
            ErrorReportProtocol.ParseReply("""{ "id": "err_7", "accepted": 2, "dropped": 1, "dailyRemaining": 9 }"""));
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("[]")]
    [InlineData("""{ "id": "rep_7", "accepted": 2, "dropped": 1, "dailyRemaining": 9 }""")]
    [InlineData("""{ "id": 7, "accepted": 2, "dropped": 1, "dailyRemaining": 9 }""")]
    [InlineData("""{ "id": "err_7", "accepted": -2, "dropped": 1, "dailyRemaining": 9 }""")]
    [InlineData("""{ "id": "err_7", "accepted": 2, "dailyRemaining": 9 }""")]
    public void A_bad_reply_is_invalid_data(string reply)
    {
        Assert.Throws<InvalidDataException>(() => ErrorReportProtocol.ParseReply(reply));
    }

    [Theory]
    [InlineData("120", null, 120)]
    [InlineData(null, """{ "retryAfterSeconds": 600.5 }""", 600.5)]
    [InlineData("soon", """{ "retryAfterSeconds": 30 }""", 60)]
    [InlineData("9999999", null, 90000)]
    [InlineData(null, """{ "retryAfterSeconds": 1e300 }""", 90000)]
    [InlineData(null, "not json", 300)]
    public void The_retry_wait_is_between_a_minute_and_a_day(string? header, string? body, double seconds)
    {
        Assert.Equal(TimeSpan.FromSeconds(seconds), ErrorReportProtocol.RetryAfter(header, body, TimeSpan.FromMinutes(5)));
    }

    static readonly BugReportSubmission Valid = new("It froze", "windows", "gate", "2041", "10.0.26100",
        new("image/png", Convert.ToBase64String([137, 80, 78, 71, 13, 10, 26, 10, 0])),
        new("audio/wav", Convert.ToBase64String("RIFF\0\0\0\0WAVE"u8.ToArray()), 12),
        "line\tone\r\n", "problem", "blocked", BugReportSubmission.NewReportId());

    [Fact]
    public void A_complete_bug_report_validates()
    {
        Valid.Validate();
        (Valid with { Recording = null, Log = null, ClientReportId = null, FeedbackCategory = "", ReportedImpact = "",
            Screenshot = new("image/jpeg", Convert.ToBase64String([255, 216, 255, 1])) }).Validate();
    }

    [Theory]
    [InlineData("text")]
    [InlineData("platform")]
    [InlineData("surface")]
    [InlineData("version")]
    [InlineData("id")]
    [InlineData("category")]
    [InlineData("impact")]
    [InlineData("mime")]
    [InlineData("base64")]
    [InlineData("log")]
    [InlineData("wav")]
    [InlineData("duration")]
    public void A_bad_bug_report_field_is_refused(string field)
    {
        var report = field switch
        {
            "text" => Valid with { Text = "  " },
            "platform" => Valid with { Platform = "macos" },
            "surface" => Valid with { Surface = "settings" },
            "version" => Valid with { AppVersion = "1\u00072" },
            "id" => Valid with { ClientReportId = "report-1" },
            "category" => Valid with { FeedbackCategory = "bug" },
            "impact" => Valid with { ReportedImpact = "severe" },
            "mime" => Valid with { Screenshot = Valid.Screenshot with { MimeType = "image/jpeg" } },
            "base64" => Valid with { Screenshot = Valid.Screenshot with { Base64 = "iVBO!w==" } },
            "log" => Valid with { Log = "a\u0001b" },
            "wav" => Valid with { Recording = Valid.Recording! with { MimeType = "audio/mpeg" } },
            _ => Valid with { Recording = Valid.Recording! with { DurationSeconds = 61 } },
        };
        Assert.Throws<InvalidDataException>(report.Validate);
    }
}
