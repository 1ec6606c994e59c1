using System.Text.RegularExpressions;

namespace Gates.Core;

public static class LogRedactor
{
    public const string Redacted = "[redacted]";
    static readonly (Regex Pattern, string Replacement)[] Rules = Array.Empty<(Regex, string)>();

    public static string Redact(string? value) => Redact(value, out _);

    public static string Redact(string? value, out int redactions)
    {
        redactions = 0;
        if (string.IsNullOrEmpty(value))
        {
            return value ?? "";
        }

        var result = value;
        int count = 0;
        foreach (var (pattern, replacement) in Rules)
        {
            result = pattern.Replace(result, match =>
            {
                count++;
                return match.Result(replacement);
            });
        }

        redactions = count;
        return result;
    }
}
