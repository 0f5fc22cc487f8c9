using System.Text;
using System.Text.Json;

namespace Lanmedor.Contracts.Update;

/// <summary>
/// RP-0122's detached-signed refresh manifest: the channel's promoted version plus
/// the <see cref="RpProductVersion"/> floor old clients refuse to go below.
/// Four required JSON keys and an optional package size, decoded into a shared type.
/// </summary>
/// <remarks>
/// Strictly defined rather than best-effort JSON: a duplicate top-level member, a
/// missing one or a wrong-typed one is rejected outright (fail-closed). The
/// manifest is canonical UTF-8 bytes and its signature is detached over exactly
/// those bytes; it is trusted only after the RP-0120 verifier has verified it and
/// after this schema, the channel and both freshness bounds all pass.
/// </remarks>
/// <param name="PackageSize">
/// The refresh package's byte count, for pre-download validation against
/// <see cref="UpdateManifestValidator"/>'s 512&#160;MiB bound. Absent is accepted;
/// a present value of zero, below zero or above the bound is rejected.
/// </param>
public sealed record SignedUpdateManifestV1(
    string Channel,
    RpProductVersion Version,
    RpProductVersion MinSupportedVersion,
    string PackageSha256,
    long? PackageSize)
{
    /// Parses and structurally validates a signed manifest document, returning
    /// <c>null</c> on any defect so a caller that verified the signature can
    /// still fail closed after its own schema and policy checks.
    public static SignedUpdateManifestV1? TryParse(ReadOnlySpan<byte> bytes)
    {
        // The length is checked before decoding, so oversized input costs no UTF-8 or JSON work.
        if (bytes.IsEmpty || bytes.Length > UpdateManifestValidator.MaxManifestBytes)
            return null;

        string text;
        // Invalid UTF-8 throws instead of becoming U+FFFD, so the parsed text cannot silently
        // differ from the signed bytes.
        try { text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes); }
        catch (DecoderFallbackException) { return null; }

        try
        {
            // FromRoot must run inside this using, because JsonElement values are valid only until
            // the document is disposed. Nesting deeper than 8 levels throws JsonException and so
            // yields null.
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 8 });
            return FromRoot(document.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static SignedUpdateManifestV1? FromRoot(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
            return null;

        // Duplicates are a security boundary: EnumerateObject repeats the key and
        // GetProperty() silently takes the last, so without this check
        // {"channel":"stable", ...,"channel":"evil"} would be read ambiguously. We
        // materialise the members once into an ordinal dictionary and keep every
        // field lookup off the raw root.
        Dictionary<string, JsonElement> members = new(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            if (!members.TryAdd(property.Name, property.Value))
                return null;
        }

        string? channel = StringOf(members, "channel");
        // Lowercasing before the hex check means uppercase digits are accepted and stored in
        // canonical lowercase form.
        string? sha = StringOf(members, "packageSha256")?.ToLowerInvariant();

        // Channel is a closed set (RP-0060 §2.5's unknown-channel recovery): only the
        // named channels are currently accepted, so an arbitrary string cannot be smuggled in.
        if (channel is not ("pilot" or "stable") ||
            !RpProductVersion.TryParse(StringOf(members, "version"), out var version) ||
            !RpProductVersion.TryParse(StringOf(members, "minSupportedVersion"), out var floor) ||
            floor > version ||
            !IsSha256Hex(sha))
        {
            return null;
        }

        long? size = null;
        if (members.TryGetValue("packageSize", out var sizeElement))
        {
            // A quoted number such as "42" is rejected, as are fractions and values outside the
            // long range.
            if (sizeElement.ValueKind != JsonValueKind.Number || !sizeElement.TryGetInt64(out var value) ||
                value is < 1 or > UpdateManifestValidator.MaxPackageBytes)
            {
                return null;
            }

            size = value;
        }

        return new SignedUpdateManifestV1(channel, version, floor, sha, size);
    }

    /// <summary>
    /// A present member of the wrong JSON type reads as null, the same as an absent one, so both
    /// fail the required checks.
    /// </summary>
    private static string? StringOf(Dictionary<string, JsonElement> members, string name) =>
        members.TryGetValue(name, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;

    /// <summary>Canonical lowercase SHA-256 hex.</summary>
    private static bool IsSha256Hex([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? value) =>
        value is { Length: 64 } && value.All(static c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}
