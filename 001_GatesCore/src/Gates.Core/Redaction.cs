/*
 * Masks credentials and email-like addresses in log text. Three regex rules run in order, each
 * over the previous rule's output, and every replacement is counted.
 */
using System.Text.RegularExpressions;

namespace Gates.Core;

public static class LogRedactor
{
    public const string Redacted = "[redacted]";
    static readonly (Regex Pattern, string Replacement)[] Rules =
    [
        (new Regex(@"(?i)\bbearer\s+[A-Za-z0-9._~+/=-]+"), "Bearer " + Redacted),
        (new Regex(@"(?i)\b(password|token|secret|signature)(""?\s*[=:]\s*""?)[^\s&"",;]+"), "$1$2" + Redacted),
        (new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)+"), Redacted),
    ];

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
            // Example: password=abc&x=1 becomes password=[redacted]&x=1 with a count of 1, because
            // a value stops at whitespace, &, a quote, a comma or a semicolon.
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
