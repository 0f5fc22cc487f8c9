/*
 * Immutable record holding the manifest version, a staged file path with its SHA-256 hash, a
 * postpone count and UTC timestamps.
 */
namespace Lanmedor.Queue.Model;

/// <summary>
/// Súhrn update flow stavu.
/// </summary>
public sealed record UpdateStateRow(
    string? CurrentManifestVersion,
    string? StagedFilePath,
    string? StagedSha256,
    int PostponeCount,
    DateTimeOffset? LastPostponedAtUtc,
    DateTimeOffset? LastCheckedAtUtc,
    DateTimeOffset? UpdatedAtUtc)
{
    /// <summary>
    /// One shared instance with every field null and the postpone count zero.
    /// </summary>
    public static readonly UpdateStateRow Empty =
        new(null, null, null, 0, null, null, null);
}
