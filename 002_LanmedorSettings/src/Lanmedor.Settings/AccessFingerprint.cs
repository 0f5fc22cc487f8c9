using System.Security.Cryptography;
using Lanmedor.Contracts.Settings;

namespace Lanmedor.Settings;

/// <summary>
/// The one fingerprint definition: lowercase hex SHA-256 of the exact raw policy-file
/// bytes. Never a hash of parsed JSON and never of a re-serialized document, because
/// neither would notice a whitespace or key-order change.
/// </summary>
public static class AccessFingerprint
{
    /// <summary>
    /// A 32-byte SHA-256 digest gives 64 lowercase hex characters, which is the form fingerprints
    /// are compared in.
    /// </summary>
    public static string Of(ReadOnlySpan<byte> bytes)
        => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
