using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gates.Core;

/// <summary>A screenshot or recording attached to a bug report.</summary>
public sealed record BugReportMedia(string MimeType, string Base64, double? DurationSeconds = null);

/// <summary>Data already passed through <see cref="LogRedactor"/>; it is written as its value.</summary>
[JsonConverter(typeof(RedactedConverter))]
public sealed record Redacted<T>(T Value);

sealed class RedactedConverter : JsonConverterFactory
{
    public override bool CanConvert(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Redacted<>);

    public override JsonConverter CreateConverter(Type type, JsonSerializerOptions options) =>
        (JsonConverter)Activator.CreateInstance(typeof(Converter<>).MakeGenericType(type.GetGenericArguments()))!;

    sealed class Converter<T> : JsonConverter<Redacted<T>>
    {
        public override Redacted<T> Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            new(JsonSerializer.Deserialize<T>(ref reader, options)!);

        public override void Write(Utf8JsonWriter writer, Redacted<T> value, JsonSerializerOptions options) =>
            JsonSerializer.Serialize(writer, value.Value, options);
    }
}
