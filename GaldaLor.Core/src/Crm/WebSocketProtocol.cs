/*
 * Builds, writes and reads a single versioned JSON envelope for WebSocket messages. Create wraps a
 * typed payload as a JsonElement, and Serialize writes the envelope. TryParse reads an envelope
 * back and returns null with a reason instead of throwing, and DataAs turns its payload into a
 * typed object. All of them use the shared Json options, so names and null handling match in both
 * directions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GaldaLor.Core.Crm;

/// <summary>WS zarfı: tüm mesajlar tek JSON biçiminde, sürümlü.</summary>
public sealed record WsEnvelope
{
    [JsonPropertyName("v")] public int Version { get; init; } = WsProtocol.Version;
    [JsonPropertyName("type")] public string Type { get; init; } = "";
    /// <summary>
    /// These initializers also apply when parsing: a message without id or v gets a fresh
    /// 32-hex-digit id and the current Version.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; init; } = Guid.NewGuid().ToString("N");
    [JsonPropertyName("replyTo")] public string? ReplyTo { get; init; }
    [JsonPropertyName("ts")] public DateTimeOffset Ts { get; init; } = DateTimeOffset.UtcNow;
    [JsonPropertyName("data")] public JsonElement? Data { get; init; }

    /// <summary>
    /// Returns default when data is absent; a payload that does not fit T still makes the
    /// deserializer throw JsonException.
    /// </summary>
    public T? DataAs<T>() => Data is { } d ? JsonSerializer.Deserialize<T>(d, WsProtocol.Json) : default;
}

public static class WsProtocol
{
    public const int Version = 1;

    public const int MaxMessageBytes = 32 * 1024;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; WhenWritingNull drops
    /// replyTo and data from the output when they are null.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static WsEnvelope Create<T>(string type, T data, string? replyTo = null) where T : class => new()
    {
        Type = type,
        ReplyTo = replyTo,
        Data = JsonSerializer.SerializeToElement(data, Json)
    };

    public static string Serialize(WsEnvelope envelope) => JsonSerializer.Serialize(envelope, Json);

    /// <summary>Ayrıştırma hatasını dışarı verir; hatalı mesajda null döner (çökmez).</summary>
    public static WsEnvelope? TryParse(string json, out string? parseError)
    {
        parseError = null;
        try
        {
            var env = JsonSerializer.Deserialize<WsEnvelope>(json, Json);
            // A whitespace-only type counts as missing, so callers can dispatch on Type without
            // checking it again.
            if (env is null || string.IsNullOrWhiteSpace(env.Type))
            {
                parseError = "Zarf boş veya 'type' alanı eksik.";
                return null;
            }
            return env;
        }
        catch (JsonException ex)
        {
            parseError = ex.Message;
            return null;
        }
    }
}
