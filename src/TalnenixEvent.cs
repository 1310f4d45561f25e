/*
 * Defines the JSON shapes sent to the ingest API and serializes them. Wire names are fixed by
 * JsonPropertyName, so renaming a C# property does not change the payload; events travel inside
 * TalnenixEnvelope as {"events": [...]}. Both serializers share one options instance that omits
 * null properties, so unset optional fields such as inner, user or context never appear.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;

namespace TALNENIX.Monitor;

/// <summary>A normalized frame attached to a captured exception.</summary>
internal sealed class TalnenixFrame
{
    [JsonPropertyName("function")] public string? Function { get; set; }
    [JsonPropertyName("module")] public string? Module { get; set; }
    [JsonPropertyName("file")] public string? File { get; set; }
    [JsonPropertyName("line")] public int? Line { get; set; }
    [JsonPropertyName("column")] public int? Column { get; set; }
    [JsonPropertyName("in_app")] public bool InApp { get; set; }
    [JsonPropertyName("context_line")] public string? ContextLine { get; set; }
    [JsonPropertyName("pre_context")] public List<string>? PreContext { get; set; }
    [JsonPropertyName("post_context")] public List<string>? PostContext { get; set; }
}

/// <summary>One link in an exception chain.</summary>
internal sealed class TalnenixException
{
    /// <summary>
    /// The non-null defaults here and on Frames mean "type" and "frames" are always written, frames
    /// as [] when no frames were read.
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; set; } = "Exception";
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("frames")] public List<TalnenixFrame> Frames { get; set; } = new();
    /// <summary>
    /// Null, not empty, when there are no inner exceptions, so the key is left out.
    /// </summary>
    [JsonPropertyName("inner")] public List<TalnenixException>? Inner { get; set; }
}

/// <summary>Optional user attached to an event.</summary>
internal sealed class TalnenixUser
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
}

/// <summary>One normalized error/message event ready for delivery.</summary>
internal sealed class TalnenixEvent
{
    [JsonPropertyName("event_id")] public string EventId { get; set; } = "";
    [JsonPropertyName("timestamp")] public string Timestamp { get; set; } = "";
    [JsonPropertyName("level")] public string Level { get; set; } = "error";
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("exception")] public TalnenixException? Exception { get; set; }
    [JsonPropertyName("release")] public string? Release { get; set; }
    /// <summary>
    /// Non-nullable values such as manual and in_app are written even when false, because the
    /// ignore condition skips only nulls.
    /// </summary>
    [JsonPropertyName("manual")] public bool Manual { get; set; }
    [JsonPropertyName("fingerprint")] public List<string>? Fingerprint { get; set; }
    [JsonPropertyName("user")] public TalnenixUser? User { get; set; }
    [JsonPropertyName("tags")] public Dictionary<string, string>? Tags { get; set; }
    [JsonPropertyName("context")] public Dictionary<string, object?>? Context { get; set; }

    // Raw caller collections, kept out of the serialized payload.
    [JsonIgnore] internal object? RawTags { get; set; }
    [JsonIgnore] internal object? RawContext { get; set; }
    [JsonIgnore] internal object? RawFingerprint { get; set; }
}

/// <summary>Batch envelope accepted by the ingest API.</summary>
internal sealed class TalnenixEnvelope
{
    [JsonPropertyName("events")] public IReadOnlyList<TalnenixEvent> Events { get; set; } = Array.Empty<TalnenixEvent>();
}

/// <summary>Serializes outbound payloads.</summary>
internal static class TalnenixJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Has no try/catch, so unlike TrySerialize a serializer exception reaches the caller.
    /// </summary>
    public static string SerializeBatch(IReadOnlyList<TalnenixEvent> events)
        => JsonSerializer.Serialize(new TalnenixEnvelope { Events = events }, Options);

    /// <summary>
    /// Serializes a single event; returns <c>false</c> with empty bytes when serialization fails.
    /// </summary>
    public static bool TrySerialize(TalnenixEvent e, out byte[] bytes)
    {
        try
        {
            // Produces UTF-8 bytes directly, without an intermediate string.
            bytes = JsonSerializer.SerializeToUtf8Bytes(e, Options);
            return true;
        }
        catch
        {
            // The out parameter must be assigned on every path, so failure yields an empty array
            // rather than null.
            bytes = Array.Empty<byte>();
            return false;
        }
    }
}
