/*
 * Holds a bug report from the Windows client and checks it. Validate runs the text and enum checks
 * first, then decodes the base64 screenshot and the optional recording through Decode and checks
 * their leading bytes. The first failed check throws InvalidDataException, with a label that names
 * the field. NewReportId makes ids in the hyphenated "D" form that Validate accepts for
 * ClientReportId.
 */
using System.Text.Json.Serialization;

namespace Gates.Core;

public sealed record BugReportSubmission(
    string Text,
    string Platform,
    string Surface,
    string AppVersion,
    string OsVersion,
    BugReportMedia Screenshot,
    BugReportMedia? Recording = null,
    string? Log = null,
    string FeedbackCategory = "",
    string ReportedImpact = "",
    [property: JsonPropertyName("clientReportID")]
    string? ClientReportId = null)
{
    public const int MaxLogBytes = 256 * 1024;
    private const int MaxScreenshotBytes = 5 * 1024 * 1024;
    private const int MaxRecordingBytes = 8 * 1024 * 1024;

    public static string NewReportId() => Guid.NewGuid().ToString("D");

    public void Validate()
    {
        // Only Text must be non-blank; AppVersion and OsVersion may be empty or whitespace, but
        // not null.
        RequireText(Text, "Description", 4_000, required: true);
        if (Platform is not "windows") throw new InvalidDataException("Platform must be Windows");
        if (Surface is not ("dashboard" or "gate" or "checklist" or "pairing"))
            throw new InvalidDataException("Unknown Time Gates screen");
        RequireText(AppVersion, "App version", 100);
        RequireText(OsVersion, "OS version", 100);
        if (ClientReportId is not null && !Guid.TryParseExact(ClientReportId, "D", out _))
            throw new InvalidDataException("Report id is not valid");
        // An empty string passes for both category and impact, which matches their defaults, so
        // reports that leave them unset are valid.
        if (FeedbackCategory is not ("" or "problem" or "suggestion" or "wording" or "confusing" or "other"))
            throw new InvalidDataException("Feedback category is not valid");
        if (ReportedImpact is not ("" or "idea" or "annoying" or "difficult" or "blocked"))
            throw new InvalidDataException("Reported impact is not valid");

        // The declared MimeType alone picks which leading bytes the decoded screenshot must start
        // with, and any other type fails.
        var screenshot = Decode(Screenshot, MaxScreenshotBytes, "Screenshot");
        var validImage = Screenshot.MimeType switch
        {
            "image/png" => screenshot.StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }),
            "image/jpeg" => screenshot.StartsWith(new byte[] { 255, 216, 255 }),
            _ => false
        };
        if (!validImage) throw new InvalidDataException("Screenshot format is not supported");
        if (Log is not null && (System.Text.Encoding.UTF8.GetByteCount(Log) > MaxLogBytes ||
            Log.Any(character => char.IsControl(character) && character is not ('\t' or '\n' or '\r'))))
            throw new InvalidDataException("Log is not valid");
        // A recording is optional, but if present it must be WAV with RIFF at offset 0 and WAVE at
        // offset 8; fewer than 12 bytes fails before any slicing.
        if (Recording is null) return;
        var recording = Decode(Recording, MaxRecordingBytes, "Recording");
        if (Recording.MimeType != "audio/wav" || recording.Length < 12 ||
            !recording.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !recording.AsSpan(8, 4).SequenceEqual("WAVE"u8))
            throw new InvalidDataException("Recording format is not supported");
        // A null, zero, negative, NaN or over-60 duration fails the pattern.
        if (Recording.DurationSeconds is not (> 0 and <= 60) || !double.IsFinite(Recording.DurationSeconds.Value))
            throw new InvalidDataException("Recording must be no longer than 60 seconds");
    }

    private static void RequireText(string? value, string label, int maximum, bool required = false)
    {
        // A null value fails even when not required. Length counts UTF-16 characters, and tab,
        // newline and carriage return are the only control characters allowed.
        if ((required && string.IsNullOrWhiteSpace(value)) || value is null || value.Length > maximum ||
            value.Any(character => char.IsControl(character) && character is not ('\t' or '\n' or '\r')))
            throw new InvalidDataException($"{label} is not valid");
    }

    private static byte[] Decode(BugReportMedia media, int maximum, string label)
    {
        // For the 5 MiB screenshot, 5242880 / 3 rounds up to 1747627, and times 4 gives 6990508;
        // four more characters are then tolerated.
        var compactMaximum = (int)Math.Ceiling(maximum / 3d) * 4;
        // This cheap prefilter runs before decoding, and a misplaced '=' still gets through here
        // and surfaces as a FormatException below.
        if (string.IsNullOrEmpty(media.Base64) || media.Base64.Length % 4 != 0 ||
            media.Base64.Length > compactMaximum + 4 ||
            media.Base64.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '+' && character != '/' && character != '='))
            throw new InvalidDataException($"{label} data is not valid");
        try
        {
            var result = Convert.FromBase64String(media.Base64);
            // The character bound allows slightly more than maximum bytes, so the decoded length
            // is checked again here, and an empty result is rejected.
            if (result.Length == 0 || result.Length > maximum)
                throw new InvalidDataException($"{label} is too large");
            return result;
        }
        catch (FormatException)
        {
            throw new InvalidDataException($"{label} data is not valid");
        }
    }
}
