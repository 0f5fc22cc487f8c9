using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;

namespace Lanmedor.Contracts;

/// <summary>
/// Canonical reader for the outbound manifest — BOM-tolerant, strict, and
/// forward compatible across the <c>1.x</c> line.
/// </summary>
/// <remarks>
/// <para>
/// <b>The forward-compatibility contract.</b> A manifest announcing a
/// <c>1.x</c> schema with a minor above <c>0</c> may carry fields this build
/// has no property for. Those fields are DROPPED, not rejected: the manifest
/// body is re-materialised over the fields this build knows (plus
/// <c>schemaVersion</c>), then enforced by the SAME strict schema and the SAME
/// strict deserialisation. A <c>1.0</c> manifest is validated as it is, so
/// unknown fields in it are still rejected. Known fields with mistyped values
/// are rejected in both cases.
/// </para>
/// <para>
/// Any other major is
/// <see cref="ManifestReadOutcome.SchemaUnsupported"/>, never
/// <see cref="ManifestReadOutcome.Invalid"/>.
/// </para>
/// </remarks>
public static class OutboundManifestReader
{
    /// <summary>
    /// Maximum accepted manifest size. A manifest is a few hundred bytes of
    /// metadata; anything this large is not one.
    /// </summary>
    public const int MaxManifestBytes = 64 * 1024;

    private static ReadOnlySpan<byte> Utf8Bom => [0xEF, 0xBB, 0xBF];

    /// <summary>Reads a manifest from its raw bytes.</summary>
    public static ManifestReadResult Read(ReadOnlySpan<byte> manifest)
    {
        // The limit is checked on the raw input, so a BOM counts toward the 65536 bytes.
        if (manifest.Length > MaxManifestBytes)
        {
            return Invalid("maxBytes");
        }

        var content = manifest.StartsWith(Utf8Bom) ? manifest[Utf8Bom.Length..] : manifest;

        // A NUL byte is valid UTF-8, so Utf8.IsValid alone would not reject it.
        if (content.Contains((byte)0) || !Utf8.IsValid(content))
        {
            return Invalid("utf8");
        }

        JsonObject root;
        try
        {
            // Well-formed JSON that is an array or a scalar is reported as "type", not "json".
            if (JsonNode.Parse(content, documentOptions: ContractValidator.StrictDocumentOptions) is not JsonObject node)
            {
                return Invalid("type");
            }

            root = node;
        }
        catch (JsonException)
        {
            return Invalid("json");
        }

        if (!root.TryGetPropertyValue("schemaVersion", out var versionNode) ||
            versionNode is not JsonValue versionValue ||
            !versionValue.TryGetValue<string>(out var versionText))
        {
            // Absent or non-string: there is no version to announce.
            return Invalid("schemaVersion", location: "/schemaVersion");
        }

        if (!TryParseVersion(versionText, out var major, out var minor))
        {
            return Invalid("schemaVersion", location: "/schemaVersion");
        }

        // Keyword and location are kept, but no manifest is returned.
        if (major != 1)
        {
            // A manifest of another major is not corrupt data.
            return new ManifestReadResult(
                ManifestReadOutcome.SchemaUnsupported,
                null,
                "schemaVersion",
                "/schemaVersion");
        }

        // Only minor 0 is validated as sent, so unknown fields there fail the schema. Any higher
        // minor is projected first.
        var toValidate = minor == 0 ? root : ProjectToV1(root);
        // Schema validation and deserialisation read these same bytes, so the record holds exactly
        // what the schema checked. Any BOM and original whitespace are gone.
        var normalised = ToUtf8(toValidate);
        var validation = ContractValidator.Validate(ContractSchema.OutboundManifestV1, normalised);
        if (!validation.IsValid)
        {
            // Falls back to "schema" when the validator names no keyword.
            return Invalid(validation.FailedKeyword ?? "schema", validation.FailedLocation);
        }

        OutboundManifestV1? deserialized;
        try
        {
            deserialized = JsonSerializer.Deserialize<OutboundManifestV1>(
                normalised, ContractJsonContext.Default.OutboundManifestV1);
        }
        catch (JsonException)
        {
            return Invalid("deserialize");
        }

        if (deserialized is not null)
        {
            // Restores the announced version, because projection stamped "1.0". A "1.3" manifest
            // is returned with "1.3".
            return new ManifestReadResult(ManifestReadOutcome.Accepted, deserialized with { SchemaVersion = versionText }, null, null);
        }

        return Invalid("deserialize");
    }

    private static byte[] ToUtf8(JsonObject node)
    {
        using var stream = new MemoryStream();
        // The inner block disposes the writer, which flushes it before ToArray. Without that,
        // buffered bytes could be missing.
        using (var writer = new Utf8JsonWriter(stream))
        {
            node.WriteTo(writer);
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Projects the document onto the fields THIS build knows.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A higher 1.x manifest may legitimately carry fields this build has no
    /// property for. Those fields are dropped, and the remaining document is
    /// then enforced by the SAME strict schema and the SAME strict
    /// deserialisation as a 1.0 manifest. Known fields with a mistyped value
    /// are therefore still rejected.
    /// </para>
    /// </remarks>
    private static JsonObject ProjectToV1(JsonObject root)
    {
        var known = ContractSchemas.TopLevelPropertyNames(ContractSchema.OutboundManifestV1);
        var projected = new JsonObject();
        foreach (var (key, value) in root)
        {
            if (known.Contains(key))
            {
                // DeepClone is needed because a node can have only one parent. Attaching the node
                // still held by root would throw.
                projected[key] = value?.DeepClone();
            }
        }

        // Re-stamp to the version this build understands.
        projected["schemaVersion"] = "1.0";
        return projected;
    }

    private static bool TryParseVersion(string text, out int major, out int minor)
    {
        major = 0;
        minor = 0;

        // This finds the first dot. A second dot lands on the minor side, and IsDigits fails
        // there.
        var separator = text.IndexOf('.', StringComparison.Ordinal);

        // Exactly one separator, digits on both sides. Rejects "1", "1.", ".1",
        // "1.0.0", "v1.0", "+1.0", "1_0".
        return separator > 0
            && IsDigits(text.AsSpan(0, separator))
            && IsDigits(text.AsSpan(separator + 1))
            && int.TryParse(text.AsSpan(0, separator), NumberStyles.None, CultureInfo.InvariantCulture, out major)
            && int.TryParse(text.AsSpan(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out minor);
    }

    /// <summary>
    /// Accepts only ASCII digits. "01.5" gives major 1 and minor 5. "99999999999.0" passes this
    /// check but overflows int.TryParse, so it is rejected.
    /// </summary>
    private static bool IsDigits(ReadOnlySpan<char> span) =>
        !span.IsEmpty && !span.ContainsAnyExceptInRange('0', '9');

    private static ManifestReadResult Invalid(string keyword, string? location = null) =>
        new(ManifestReadOutcome.Invalid, null, keyword, location);
}
