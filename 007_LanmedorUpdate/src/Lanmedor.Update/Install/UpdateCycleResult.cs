using Lanmedor.Update.Manifest;
using Lanmedor.Update.Window;

namespace Lanmedor.Update.Install;

/// <summary>Observable outcome of one update cycle.</summary>
public enum UpdateCycleOutcome
{
    /// <summary>Updates are disabled in configuration — nothing was checked.</summary>
    Disabled,

    /// <summary>No advertised release newer than the running version.</summary>
    NothingAvailable,

    /// <summary>The release is below the mandatory floor or a major crossing — never offered.</summary>
    VersionGated,

    /// <summary>The manifest failed a fail-safe validation rule — nothing was staged.</summary>
    ManifestInvalid,

    /// <summary>The key-signed manifest failed signature verification — nothing was staged.</summary>
    ManifestSignatureInvalid,

    /// <summary>
    /// Download, advertised-hash / identity check or the Authenticode tail failed —
    /// the fail-safe consequence is the same as <see cref="ManifestInvalid"/>.
    /// </summary>
    StagingFailed,

    /// <summary>The package is verified and staged; the next idle window applies it.</summary>
    Staged,

    /// <summary>
    /// The product's <c>BundleVersion</c> source reported that this build has no
    /// independent installer-version source — a bounded skip, never a failure.
    /// </summary>
    VersionCheckUnavailable,
}

/// <summary>
/// Why <see cref="UpdateCoordinator.TryInstall"/> did (not) launch the installer.
/// </summary>
public enum InstallDecision
{
    /// <summary>No staged package — nothing verified, nothing to apply.</summary>
    NothingStaged,

    /// <summary>
    /// Freshness or publisher identity failed at launch time — the staged file changed or
    /// lost its pinned identity since verification, or its channel does not equal the
    /// configured one (security lap 2). Fail-safe: never launched unverified.
    /// </summary>
    Untrusted,

    /// <summary>User postpone still in effect.</summary>
    Postponed,

    /// <summary>Outside the configured local idle window.</summary>
    OutsideWindow,

    /// <summary>The remote-deployment refusal context blocked installation; nothing changed (§27.6 item 7).</summary>
    Blocked,

    /// <summary>Setup could not start — no state change, staged version stays pending.</summary>
    LaunchFailed,

    /// <summary>The installer was launched; the running client now shuts down (§11.35).</summary>
    Installed,

    /// <summary>The packaged version does not equal the staged one or is not newer than the running client.</summary>
    VersionMismatch,
}

/// <summary>Result of one update cycle.</summary>
/// <param name="Outcome">What the cycle produced.</param>
/// <param name="State">The update state to persist after the cycle.</param>
/// <param name="ReasonCode">Fail-safe detail, or <c>null</c>.</param>
public sealed record UpdateCycleResult(
    UpdateCycleOutcome Outcome,
    UpdateState State,
    string? ReasonCode)
{
    /// <summary>
    /// These equal the literals the coordinator passes as reason codes; keep both in step.
    /// </summary>
    public const string ManifestSignatureInvalidCode = "update_manifest_signature_invalid";

    public const string ManifestSignatureMissingCode = "update_manifest_signature_missing";

    public const string SignedManifestMismatchCode = "update_signed_manifest_mismatch";

    /// <summary>
    /// Disabled returns the state as given, without updating LastCheckedAtUtc. NoRelease and
    /// NotServed both become NothingAvailable. Every other outcome, including Available without an
    /// envelope, becomes ManifestInvalid.
    /// </summary>
    internal static UpdateCycleResult FromManifestCheck(
        ManifestCheckResult check,
        UpdateState state,
        DateTimeOffset nowUtc)
    {
        UpdateState checkedState = state with { LastCheckedAtUtc = nowUtc };
        return check.Outcome switch
        {
            ManifestCheckOutcome.Disabled
                => new UpdateCycleResult(UpdateCycleOutcome.Disabled, state, null),
            ManifestCheckOutcome.NoRelease or ManifestCheckOutcome.NotServed
                => new UpdateCycleResult(UpdateCycleOutcome.NothingAvailable, checkedState, check.ReasonCode),
            _ => new UpdateCycleResult(UpdateCycleOutcome.ManifestInvalid, checkedState, check.ReasonCode),
        };
    }

    /// <summary>
    /// The reason code is the gate outcome's enum name, so renaming a member changes the reported
    /// code.
    /// </summary>
    internal static UpdateCycleResult Gated(VersionGateOutcome gate, UpdateState state)
        => new(UpdateCycleOutcome.VersionGated, state, gate.ToString());

    /// <summary>
    /// Falls back to the staging outcome's enum name when the stager gave no reason code.
    /// </summary>
    internal static UpdateCycleResult StagingFailedResult(StagingResult staging, UpdateState state)
        => new(UpdateCycleOutcome.StagingFailed, state, staging.ReasonCode ?? staging.Outcome.ToString());

    internal static UpdateCycleResult StagedResult(UpdateState state)
        => new(UpdateCycleOutcome.Staged, state, null);
}
