/*
 * Runs two separate operations over a caller-owned UpdateState: a check cycle that may stage a
 * verified package, and an install decision that may launch it. RunCheckAsync calls EvaluateAsync,
 * which goes from manifest fetch to signature check, version gate and staging through
 * UpdateStager. RunCheckAsync then deletes staged files the result no longer needs and clears
 * staged fields on every non-staged, non-disabled outcome. TryInstall reads only the state it is
 * given, so a Staged result must be persisted and passed in before it can find anything to launch.
 * The coordinator itself keeps only readonly dependencies and options between calls.
 */
using System.Security.Cryptography;
using Lanmedor.Api;
using Lanmedor.Contracts.Update;
using Lanmedor.Core;
using Lanmedor.Update.Abstractions;
using Lanmedor.Update.Manifest;
using Lanmedor.Update.Window;

namespace Lanmedor.Update.Install;

/// <summary>
/// Orchestrates one update cycle: manifest → signature → verified version window →
/// staging + SHA-256 (+ Authenticode tail) → state transition. On any anomaly nothing
/// is staged — fail-safe (§20.7).
/// </summary>
public sealed class UpdateCoordinator
{
    private readonly IInstallerVersionReader _versionReader;
    private readonly RpApiClient _api;
    private readonly IRpFileSystem _fileSystem;
    private readonly IUpdateSignatureVerifier _verifier;
    private readonly IInstallerLauncher _launcher;
    private readonly TimeProvider _timeProvider;
    private readonly UpdateOptions _options;
    private readonly UpdateManifestClient _manifestClient;

    public UpdateCoordinator(
        RpApiClient api,
        IRpFileSystem fileSystem,
        IUpdateSignatureVerifier verifier,
        IInstallerLauncher launcher,
        TimeProvider timeProvider,
        UpdateOptions options,
        IInstallerVersionReader? versionReader = null)
    {
        // A null reader is allowed and replaced by the shared default instance, so it is the only
        // dependency without a null guard.
        _versionReader = versionReader ?? NeutralInstallerVersionReader.Instance;
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // The manifest client is built from the same api and options, so checks use the same
        // channel and configuration as the rest of the coordinator.
        _manifestClient = new UpdateManifestClient(api, options);
    }

    /// <summary>Poller tick: manifest → verification → staging. Never installs.</summary>
    public async Task<UpdateCycleResult> RunCheckAsync(
        ApiCaller caller,
        UpdateState state,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(state);
        UpdateCycleResult result = await EvaluateAsync(caller, state, cancellationToken).ConfigureAwait(false);
        switch (result.Outcome)
        {
            // FromManifestCheck returns the original state for Disabled, without LastCheckedAtUtc,
            // and any previously staged file is left in place.
            case UpdateCycleOutcome.Disabled:
                return result;
            case UpdateCycleOutcome.Staged:
                // A newer package staged at a different path makes the old one obsolete. When the
                // paths are equal, deleting would remove the package just staged, hence the
                // ordinal comparison.
                string? previousStaged = state.StagedFilePath;
                if (previousStaged is not null
                    && !string.Equals(previousStaged, result.State.StagedFilePath, StringComparison.Ordinal))
                {
                    DeleteStaged(previousStaged);
                }

                return result;
            default:
                // On every failure path EvaluateAsync passes the incoming staged fields through
                // unchanged, so this is the previously staged package. Example: 2.1 was staged and
                // this cycle's manifest is invalid, so the 2.1 file is deleted and the state
                // forgets it along with its postpone history.
                string? autoStaged = result.State.StagedFilePath;
                if (autoStaged is not null)
                {
                    DeleteStaged(autoStaged);
                }

                return result with
                {
                    State = result.State with
                    {
                        StagedVersion = null,
                        StagedFilePath = null,
                        StagedSha256 = null,
                        PostponeCount = 0,
                        LastPostponedAtUtc = null,
                    },
                };
        }
    }

    private async Task<UpdateCycleResult> EvaluateAsync(
        ApiCaller caller,
        UpdateState state,
        CancellationToken cancellationToken)
    {
        // A single timestamp per cycle, so every LastCheckedAtUtc written below carries the same
        // value.
        DateTimeOffset nowUtc = _timeProvider.GetUtcNow();

        ManifestCheckResult check = await _manifestClient.CheckAsync(caller, cancellationToken).ConfigureAwait(false);
        // The envelope is also required to be non-null, so an Available result without one is
        // treated like any non-available check.
        if (check.Outcome != ManifestCheckOutcome.Available || check.Envelope is null)
        {
            return UpdateCycleResult.FromManifestCheck(check, state, nowUtc);
        }

        UpdateManifestEnvelopeV1 envelope = check.Envelope;
        // A non-empty key pin switches verification to the release-key path and also requires the
        // signed inner manifest to match.
        bool releaseKeys = !string.IsNullOrEmpty(_options.ManifestKeyPin);
        bool manifestAuthenticated = false;

        string? signature = envelope.Signature;
        string? signatureFormat = envelope.SignatureFormat;
        if (signature is not null && signatureFormat is not null)
        {
            byte[] manifestBytes = Convert.FromBase64String(envelope.Manifest);
            byte[] signatureBytes = Convert.FromBase64String(signature);
            UpdateTrustResult signatureOutcome = releaseKeys
                ? _verifier.VerifyManifestReleaseKey(
                    manifestBytes, signatureBytes, signatureFormat, _options.ManifestKeyPin!)
                : _verifier.VerifyManifestSignature(manifestBytes, signatureBytes, signatureFormat);
            if (signatureOutcome != UpdateTrustResult.Trusted)
            {
                return SignatureRefused(state, nowUtc, "update_manifest_signature_invalid");
            }

            // Only in release-key mode is the signed payload parsed and compared. A parse failure
            // gives null, which SignedAgrees rejects.
            if (releaseKeys
                && !SignedAgrees(SignedUpdateManifestV1.TryParse(manifestBytes), envelope))
            {
                return SignatureRefused(state, nowUtc, "update_signed_manifest_mismatch");
            }

            manifestAuthenticated = true;
        }
        else if (releaseKeys || _options.TrustMode == UpdateTrustMode.ReleaseKey)
        {
            // An unsigned envelope is refused only when a pin is set or the trust mode is
            // ReleaseKey. Otherwise it continues with manifestAuthenticated still false.
            return SignatureRefused(state, nowUtc, "update_manifest_signature_missing");
        }

        // An unauthenticated envelope's floor is ignored and the running version is used instead.
        // Example: running 2.3 with an unsigned envelope claiming minimum 3.0 gives a reference of
        // 2.3.
        RpProductVersion gateReference = manifestAuthenticated ? envelope.MinSupportedVersion : _options.CurrentVersion;
        VersionGateOutcome gate = UpdateVersionGate.Evaluate(
            _options.CurrentVersion,
            envelope.Version,
            gateReference);
        if (gate != VersionGateOutcome.Eligible)
        {
            return UpdateCycleResult.Gated(
                gate,
                state with { LastCheckedAtUtc = nowUtc });
        }

        // A new stager is created for each cycle, so no staging state survives between cycles.
        UpdateStager stager = new(_api, _fileSystem);
        StagingResult staging = await stager
            .StageAsync(caller, envelope, _options.StagingDirectory, cancellationToken)
            .ConfigureAwait(false);
        // A Staged outcome with a missing path or hash still counts as failure, so state never
        // records half a staging.
        if (staging.Outcome != StagingOutcome.Staged || staging.StagedFilePath is null || staging.Sha256Hex is null)
        {
            return UpdateCycleResult.StagingFailedResult(
                staging,
                state with { LastCheckedAtUtc = nowUtc });
        }

        // The version is stored as text; TryInstall parses it back and treats an unparseable value
        // as nothing staged.
        return UpdateCycleResult.StagedResult(state with
        {
            StagedVersion = envelope.Version.ToString(),
            StagedFilePath = staging.StagedFilePath,
            StagedSha256 = staging.Sha256Hex,
            LastCheckedAtUtc = nowUtc,
        });
    }

    /// <summary>
    /// All three signature refusals share one outcome and differ only in reasonCode. The literals
    /// passed in equal the public constants on UpdateCycleResult.
    /// </summary>
    private static UpdateCycleResult SignatureRefused(UpdateState state, DateTimeOffset nowUtc, string reasonCode)
    {
        return new UpdateCycleResult(
            UpdateCycleOutcome.ManifestSignatureInvalid,
            state with { LastCheckedAtUtc = nowUtc },
            reasonCode);
    }

    /// <summary>
    /// Key-signed mode: the signed inner manifest must agree, field by field, with the
    /// plaintext envelope — envelope fields are only a routing hint.
    /// </summary>
    private bool SignedAgrees(SignedUpdateManifestV1? signedManifest, UpdateManifestEnvelopeV1 envelope)
    {
        // The channel must equal both the envelope's channel and the configured one. A signed
        // manifest without PackageSize skips the size comparison, while every other field must
        // match exactly.
        return signedManifest is not null
            && string.Equals(signedManifest.Channel, envelope.Channel, StringComparison.Ordinal)
            && string.Equals(signedManifest.Channel, _options.Channel, StringComparison.Ordinal)
            && signedManifest.Version == envelope.Version
            && signedManifest.MinSupportedVersion == envelope.MinSupportedVersion
            && string.Equals(signedManifest.PackageSha256, envelope.PackageSha256, StringComparison.Ordinal)
            && (signedManifest.PackageSize is null || signedManifest.PackageSize == envelope.PackageSize);
    }

    /// <summary>User postpones (at most <see cref="UpdateOptions.MaxPostpones"/>).</summary>
    public (PostponeOutcome Outcome, UpdateState State) Postpone(UpdateState state)
    {
        // The cap and the current time come from this coordinator, so tests can control postpone
        // timing through the TimeProvider.
        return UpdatePostponePolicy.Postpone(state, _options.MaxPostpones, _timeProvider.GetUtcNow());
    }

    /// <summary>
    /// Auto-install tick (installer-process responsibility): verified bits, allowed local
    /// window, not currently postponed. The coordinator only launches — the install itself
    /// closes the app.
    /// </summary>
    public InstallDecision TryInstall(UpdateState state, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(zone);
        // Both path and version must be present, and the version must parse, before anything else
        // is consulted.
        if (state.StagedFilePath is null
            || state.StagedVersion is null
            || !RpProductVersion.TryParse(state.StagedVersion, out RpProductVersion stagedVersion))
        {
            return InstallDecision.NothingStaged;
        }

        DateTimeOffset nowUtc = _timeProvider.GetUtcNow();
        // Postpone and window checks come before the file is opened, so a declined tick never
        // touches the staged package.
        if (UpdatePostponePolicy.IsCurrentlyPostponed(state, _options.PostponeDuration, nowUtc))
        {
            return InstallDecision.Postponed;
        }

        if (!UpdateWindow.IsWithin(_options.WindowStartLocal, _options.WindowEndLocal, nowUtc, zone))
        {
            return InstallDecision.OutsideWindow;
        }

        // Freshness + identity: the bits we are about to launch must
        // be EXACTLY the bits we verified at stage time. Hash and publisher are re-checked
        // over the still-open held snapshot — no other process can replace file content
        // under a held read-share / deny-delete handle.
        using (Stream? held = OpenHeld(state.StagedFilePath))
        {
            // An empty or missing recorded hash fails inside HashMatches, so a state without a
            // digest can never launch.
            if (held is null || !HashMatches(held, state.StagedSha256))
            {
                return InstallDecision.Untrusted;
            }

            // Release-key mode: the manifest signature IS the trust anchor — Authenticode
            // state is NEVER consulted (§11.35 rev4: thumbprints belong to installer↔RP
            // producer signing). Legacy/no-pin mode keeps the Authenticode tail check.
            if (_options.TrustMode != UpdateTrustMode.ReleaseKey)
            {
                // This check receives the path rather than the held stream, and only the pinned
                // publisher is accepted.
                if (_verifier.VerifyPackageTrust(state.StagedFilePath, _options.PinnedPublisher)
                    != UpdateTrustResult.Trusted)
                {
                    return InstallDecision.Untrusted;
                }
            }

            RpProductVersion? packageVersion = _versionReader.ReadProductVersion(state.StagedFilePath);
            // A null version from the reader never equals the staged one, so it is a mismatch.
            // Example: staged 2.4, package 2.4, running 2.4 is rejected because the package is not
            // newer.
            if (packageVersion != stagedVersion || packageVersion <= _options.CurrentVersion)
            {
                return InstallDecision.VersionMismatch;
            }

            if (!string.Equals(
                _versionReader.ReadUpdateChannel(state.StagedFilePath),
                _options.Channel,
                StringComparison.Ordinal))
            {
                return InstallDecision.Untrusted;
            }

            // The launch happens inside the using block, so the held handle stays open until
            // Launch returns.
            InstallerLaunchResult launch = _launcher.Launch(state.StagedFilePath, stagedVersion);
            return launch == InstallerLaunchResult.Launched
                ? InstallDecision.Installed
                : InstallDecision.LaunchFailed;
        }
    }

    /// <summary>Held exclusive read-share + deny-delete handle, or null when unusable.</summary>
    private Stream? OpenHeld(string path)
    {
        // Only the four listed exception types become null; any other exception propagates to
        // TryInstall's caller.
        try
        {
            return _fileSystem.OpenRead(path);
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or ArgumentException
            or NotSupportedException)
        {
            return null;
        }
    }

    private static bool HashMatches(Stream held, string? expectedSha256)
    {
        if (string.IsNullOrEmpty(expectedSha256))
        {
            return false;
        }

        try
        {
            // The digest is lowercase hex compared ordinally, so the recorded StagedSha256 must
            // also be lowercase to match.
            string actual = Convert.ToHexStringLower(SHA256.HashData(held));
            return string.Equals(actual, expectedSha256, StringComparison.Ordinal);
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes a staged package the coordinator itself wrote — strictly confined to the
    /// configured staging directory. Guard: a relative path that climbs out of the root
    /// (or is rooted elsewhere) is never deleted, however state was corrupted (§20.7
    /// fail-safe, §9.8 containment).
    /// </summary>
    private void DeleteStaged(string path)
    {
        // The path must sit directly in the staging root. Example: with root C:\stage,
        // C:\stage\pkg.exe gives pkg.exe and is deleted. C:\stage\sub\x contains a separator and
        // is skipped. C:\other\x gives ..\other\x and is skipped. A path on another drive comes
        // back rooted and is skipped.
        string rootPrefix = Path.GetFullPath(_options.StagingDirectory);
        string candidate = Path.GetRelativePath(rootPrefix, Path.GetFullPath(path));
        if (Path.IsPathRooted(candidate)
            || candidate.StartsWith("..", StringComparison.Ordinal)
            || candidate.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]) >= 0)
        {
            return;
        }

        try
        {
            // IO and access failures are swallowed, so a locked leftover never turns a completed
            // cycle into an exception.
            _fileSystem.DeleteFile(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A leftover staged package is harmless.
        }
    }
}
