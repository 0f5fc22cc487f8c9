/*
 * Turns one call to the update-manifest endpoint into a ManifestCheckResult. CheckAsync returns
 * early when updates are disabled, then asks the API for the configured channel. It maps
 * not-served, no-release and non-accepted answers to fixed results before passing the answer's
 * fields to UpdateManifestValidator. Only an accepted validation that carries an envelope yields
 * Available, and every other path ends in Invalid.
 */
using Lanmedor.Api;
using Lanmedor.Api.Wire;
using Lanmedor.Contracts.Update;

namespace Lanmedor.Update.Manifest;

/// <summary>
/// Fetches and validates the update manifest: composite-key <c>GetUpdateManifest</c> →
/// <see cref="UpdateManifestValidator"/>. Validation is fail-safe — any anomaly yields an
/// <see cref="ManifestCheckOutcome.Invalid"/> result, never an apply (§20.7 fail-safe).
/// </summary>
public sealed class UpdateManifestClient
{
    private readonly RpApiClient _api;
    private readonly UpdateOptions _options;

    public UpdateManifestClient(RpApiClient api, UpdateOptions options)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public async Task<ManifestCheckResult> CheckAsync(ApiCaller caller, CancellationToken cancellationToken)
    {
        // Returns before any network call, so a disabled updater never contacts the API.
        if (!_options.Enabled)
        {
            return ManifestCheckResult.DisabledResult;
        }

        ApiResult<UpdateManifestAnswer> answer = await _api.GetUpdateManifestAsync(
            caller,
            _options.Channel,
            cancellationToken).ConfigureAwait(false);

        if (answer.IsNotServed)
        {
            return ManifestCheckResult.NotServedResult;
        }

        // Checked before IsAccepted so that an empty channel reports NoRelease rather than
        // Invalid.
        if (answer.Error?.Code == "no_release")
        {
            return ManifestCheckResult.NoReleaseResult;
        }

        if (!answer.IsAccepted || answer.Value is null)
        {
            // The reason prefers the error code, then the classification code, and InvalidResult
            // falls back to "manifest_invalid" when both are null.
            return ManifestCheckResult.InvalidResult(answer.Error?.Code ?? answer.Classification.Code);
        }

        UpdateManifestAnswer value = answer.Value;
        ManifestValidationResult validation = UpdateManifestValidator.Validate(
            value.Channel,
            value.Version,
            value.PublishedAt,
            value.PackageSize,
            value.PackageSha256,
            value.MinSupportedVersion,
            value.Manifest,
            value.Signature,
            value.SignatureFormat);

        // Both conditions are required, so an Accepted outcome without an envelope still becomes
        // Invalid, with FailedField as the reason.
        return validation.Outcome == ManifestFieldValidationOutcome.Accepted && validation.Envelope is not null
            ? ManifestCheckResult.AvailableResult(validation.Envelope)
            : ManifestCheckResult.InvalidResult(validation.FailedField);
    }
}
