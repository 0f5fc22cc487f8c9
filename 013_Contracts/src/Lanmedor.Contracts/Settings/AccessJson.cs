using System.Text.Json;

namespace Lanmedor.Contracts.Settings;

/// <summary>
/// JSON codec for <c>access.json</c>, the engine's resolved-access store.
/// Uses the source-generated <see cref="AccessJsonContext"/>; a null
/// document is rejected.
/// </summary>
public static class AccessJson
{
    public static byte[] Serialize(RpAccessV1 value)
    {
        // Throw now, so a null value never gets written as the literal null.
        ArgumentNullException.ThrowIfNull(value);
        return JsonSerializer.SerializeToUtf8Bytes(value, AccessJsonContext.Default.RpAccessV1);
    }

    /// <summary>
    /// A bare JSON null parses without error as a null result, so it is raised as JsonException.
    /// </summary>
    public static RpAccessV1 Deserialize(ReadOnlySpan<byte> utf8Json) =>
        JsonSerializer.Deserialize(utf8Json, AccessJsonContext.Default.RpAccessV1)
        ?? throw new JsonException("access.json holds null.");
}
