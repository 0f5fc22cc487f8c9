namespace Lanmedor.Update.Install;

/// <summary>Result of one staging attempt.</summary>
/// <param name="Outcome">What happened.</param>
/// <param name="StagedFilePath">The verified staged package, or <c>null</c>.</param>
/// <param name="Sha256Hex">The verified digest, or <c>null</c>.</param>
/// <param name="ReasonCode">Fail-safe detail, or <c>null</c> on success.</param>
public sealed record StagingResult(
    StagingOutcome Outcome,
    string? StagedFilePath,
    string? Sha256Hex,
    string? ReasonCode)
{
    internal static StagingResult Staged(string path, string sha256Hex)
        => new(StagingOutcome.Staged, path, sha256Hex, null);

    internal static StagingResult Failed(StagingOutcome outcome, string? reasonCode)
        => new(outcome, null, null, reasonCode);
}
