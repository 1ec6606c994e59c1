/*
 * Validates a UI-automation request that arrives as raw JSON bytes before anything acts on it.
 * Parse checks the size, scans the parsed tree for repeated property names, deserializes with
 * strict options, checks the request IDs and the step count, then passes each step to Validate.
 * Validate in turn calls ValidateSelector on the step's window and target. Every rule goes through
 * Require, so the first broken rule throws an ArgumentException and stops parsing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Gates.Desktop.Testing;

/// <summary>Strict request boundary validation shared by the named-pipe server and tests.</summary>
public static class RequestParser
{
    /// <summary>
    /// 65,536 bytes is exactly 64 KB, the limit named in Parse's message.
    /// </summary>
    public const int MaximumBytes = 65_536;
    /// <summary>
    /// Disallowing unmapped members makes any unknown JSON property fail deserialization instead of
    /// being ignored. The camel-case policy binds "sessionId" to SessionId.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow, WriteIndented = true };

    public static UiRequest Parse(ReadOnlySpan<byte> bytes)
    {
        Require(bytes.Length <= MaximumBytes, "Request exceeds 64 KB.");
        // Repeated keys are checked on a separate parsed tree before binding, so
        // {"id":"a","id":"b"} fails instead of silently taking one of the values.
        using (var doc = JsonDocument.Parse(bytes.ToArray()))
            RejectDuplicates(doc.RootElement);
        var req = JsonSerializer.Deserialize<UiRequest>(bytes, Json) ?? throw new ArgumentException("Request is required.");
        // \A and \z anchor the whole string, so a trailing newline or any uppercase hex character
        // fails the match.
        Require(req.Id is not null && Regex.IsMatch(req.Id, "\\A[a-f0-9]{16,64}\\z"), "ID must be 16–64 lowercase hexadecimal characters.");
        Require(req.SessionId is not null && Regex.IsMatch(req.SessionId, "\\A[a-f0-9]{32}\\z"), "sessionId must be 32 lowercase hexadecimal characters.");
        // The property pattern also fails when Steps is null, which makes the loop below safe to
        // run.
        Require(req.Steps is { Length: >= 1 and <= 30 }, "Provide 1–30 steps.");
        foreach (var step in req.Steps) { Require(step is not null, "Step must be an object."); Validate(step); }
        return req;
    }

    private static void Validate(UiStep step)
    {
        Require(step.Action is "inspect" or "screenshot" or "invoke" or "resize" or "assert" or "scroll" or "setValue" or "wait" or "type" or "read" or "click", "Unknown action.");
        ValidateSelector(step.Window); ValidateSelector(step.Target);
        Require(step.Window?.Css is null, "A window selector cannot use CSS.");
        Require(step.TimeoutMs is null or >= 1 and <= 10_000, "timeoutMs must be 1–10000.");
        // A wait with milliseconds is a plain delay; a wait without it waits on a target instead.
        bool isTimedWait = step.Action == "wait" && step.Milliseconds.HasValue;
        Require(step.Action == "inspect" || isTimedWait || step.Window is not null, "This action requires a window selector.");
        // Both sides of the comparison must agree. A click without a target gives true versus
        // false and fails, and an inspect with a target fails the other way. A read passes with or
        // without a target.
        Require((step.Action is "invoke" or "click" or "setValue" or "type" or "assert" or "scroll" || (step.Action == "read" && step.Target is not null) || (step.Action == "wait" && !isTimedWait)) == (step.Target is not null), "This action has a missing or unexpected target selector.");
        // An empty string passes, since only the upper length bound is checked.
        Require(step.Action is "setValue" or "type" ? step.Value is { Length: <= 1000 } : step.Value is null, "Only setValue accepts value (up to 1000 characters).");
        Require(step.Action == "resize" ? step.Width is >= 320 and <= 8192 && step.Height is >= 200 and <= 8192 : step.Width is null && step.Height is null, "Only resize accepts width (320–8192) and height (200–8192).");
        Require(step.Action == "scroll" ? step.Percent is >= 0 and <= 100 : step.Percent is null, "Only scroll accepts percent (0–100).");
        Require(step.Milliseconds is null || (isTimedWait && step.Milliseconds is >= 1 and <= 10_000), "Only wait accepts milliseconds (1–10000).");
        Require(!isTimedWait || (step.Window is null && step.Target is null && step.TimeoutMs is null), "A timed delay cannot also select a window/target or use timeoutMs.");
        if (step.Action == "assert")
        {
            // When property is omitted it is treated as exists, and exists then accepts no
            // expected value or a boolean.
            var property = step.Property ?? "exists";
            Require(property is "exists" or "enabled" or "name", "Assert property must be exists, enabled, or name.");
            Require((property == "exists" && step.Expected is null)
                || (property is "exists" or "enabled" && step.Expected is { ValueKind: JsonValueKind.True or JsonValueKind.False })
                || (property == "name" && step.Expected is { ValueKind: JsonValueKind.String } && step.Expected.Value.GetString()!.Length <= 1000), "Assert expected must match the selected property.");
        }
        else Require(step.Property is null && step.Expected is null, "Only assert accepts property and expected.");
    }

    private static void ValidateSelector(Selector? selector)
    {
        if (selector is null) return;
        Require(selector.AutomationId is not null || selector.Name is not null || selector.Css is not null, "Selector needs automationId, name, or CSS.");
        Require(selector.Css is null || (selector.AutomationId is null && selector.Name is null), "CSS cannot be mixed with native selectors.");
        // Whitespace-only values are rejected, and length counts UTF-16 characters.
        foreach (var value in new[] { selector.AutomationId, selector.Name, selector.Css }) Require(value is null || (!string.IsNullOrWhiteSpace(value) && value.Length <= 256), "Selector values must contain 1–256 characters.");
    }
    private static void Require(bool condition, string message) { if (!condition) throw new ArgumentException(message); }
    private static void RejectDuplicates(JsonElement element)
    {
        // Ordinal comparison treats "Id" and "id" as distinct names. Recursion through objects and
        // arrays also covers nested steps and selectors.
        if (element.ValueKind == JsonValueKind.Object) { var names = new HashSet<string>(StringComparer.Ordinal); foreach (var p in element.EnumerateObject()) { Require(names.Add(p.Name), "Repeated JSON property."); RejectDuplicates(p.Value); } }
        else if (element.ValueKind == JsonValueKind.Array) foreach (var item in element.EnumerateArray()) RejectDuplicates(item);
    }
}
