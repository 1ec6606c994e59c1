namespace Gates.Core;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>One failed attempt to reach something, kept where a parent can find what broke.</summary>
/// <param name="Repeats">How many later attempts were counted here, rather than appending the same line again.</param>
public sealed record ErrorReportEntry(
    [property: JsonPropertyName("at")] DateTimeOffset At,
    [property: JsonPropertyName("level")] string Level,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("detail"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Detail,
    [property: JsonPropertyName("buildID")] string BuildID,
    [property: JsonPropertyName("os")] string Os,
    [property: JsonPropertyName("repeats"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int Repeats = 0);
