using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolveLin.Core.Api;
using SolveLin.Core.Storage;

namespace SolveLin.Core.Sync;

/// <summary>
/// Encodage des charges utiles et empreintes de synchronisation. The hash of the encoded bytes
/// (Collect) and the hash of a payload (Apply) agree, since both go through <see cref="Encode{T}"/>.
/// </summary>
public static class SyncCoding
{
    /// <summary>Lowercase hex SHA-256, the form of <see cref="Library.Sha256Of(byte[])"/>.</summary>
    public static string Sha256(byte[] data) => Library.Sha256Of(data);

    /// <summary>
    /// The payload as UTF-8 JSON, with the options the API uses. Dates are written as AppDb stores
    /// them (UTC), so a record reads back with the same hash after the library is reopened.
    /// </summary>
    public static byte[] Encode<T>(T payload) => JsonSerializer.SerializeToUtf8Bytes(payload, Json);

    private static readonly JsonSerializerOptions Json = new(ApiClient.Json) { Converters = { new StoredDate() } };

    private sealed class StoredDate : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
            => reader.GetDateTime();

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.Kind == DateTimeKind.Local
                ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc));
    }

    /// <summary>
    /// Empreinte du parent et de la charge : moving a record to another parent changes it.
    /// </summary>
    public static string Hash(string? parent, byte[] encoded)
        => Sha256([.. Encoding.UTF8.GetBytes((parent ?? "") + "\n"), .. encoded]);

    public static string Hash<T>(string? parent, T payload) => Hash(parent, Encode(payload));

    /// <summary>
    /// The payload read back, or null when the data is missing, not an object, or does not fit.
    /// </summary>
    public static T? Decode<T>(JsonElement data) where T : class
    {
        if (data.ValueKind != JsonValueKind.Object) return null;
        try { return data.Deserialize<T>(ApiClient.Json); }
        catch (JsonException) { return null; }
    }
}
