/*
 * Downloads the update package named by a manifest envelope into a staging directory, writing it
 * first to "<version>.msi.tmp" and moving it to "<version>.msi" only after the size and SHA-256
 * reported by the download match the envelope. Checks run in a fixed order: not served, withdrawn
 * release, any other rejected download, size, then hash. Each failing branch deletes the temporary
 * file and returns a failed StagingResult with an outcome and a code, so a final ".msi" path
 * exists only for a package that passed every check.
 */
using Lanmedor.Api;
using Lanmedor.Api.Wire;
using Lanmedor.Contracts.Update;
using Lanmedor.Core;

namespace Lanmedor.Update.Install;

public sealed class UpdateStager
{
    private readonly RpApiClient _api;
    private readonly IRpFileSystem _fileSystem;

    public UpdateStager(RpApiClient api, IRpFileSystem fileSystem)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    }

    public async Task<StagingResult> StageAsync(
        ApiCaller caller,
        UpdateManifestEnvelopeV1 envelope,
        string stagingDirectory,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingDirectory);

        _fileSystem.CreateDirectory(stagingDirectory);
        var version = envelope.Version.ToString();
        // The temporary and final names share the version string, so staging the same version
        // again reuses both paths.
        var tmpPath = Path.Join(stagingDirectory, version + ".msi.tmp");
        var finalPath = Path.Join(stagingDirectory, version + ".msi");

        ApiResult<DownloadedBody> download;
        // FileShare.None keeps other opens out while the package is written, and a buffer size of
        // 1 turns off FileStream's own buffering, so bytes go straight to the OS.
        await using (var output = new FileStream(
            tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 1, useAsync: true))
        {
            download = await _api.DownloadUpdatePackageAsync(
                    caller,
                    version,
                    envelope.Channel,
                    output,
                    expectedSize: envelope.PackageSize,
                    cancellationToken)
                .ConfigureAwait(false);
            // The async flush empties the stream, and Flush(flushToDisk: true) then asks the OS to
            // write to disk before the file can be moved.
            await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            output.Flush(flushToDisk: true);
        }

        if (download.IsNotServed)
        {
            DeleteTmp(tmpPath);
            return StagingResult.Failed(StagingOutcome.NotServed, null);
        }

        // This is tested before the generic failure check, so a withdrawn release maps to
        // Withdrawn rather than DownloadFailed.
        if (download.Error?.Code == "release_withdrawn")
        {
            DeleteTmp(tmpPath);
            return StagingResult.Failed(StagingOutcome.Withdrawn, "release_withdrawn");
        }

        if (!download.IsAccepted || download.Value is null)
        {
            DeleteTmp(tmpPath);
            return StagingResult.Failed(
                StagingOutcome.DownloadFailed,
                download.Error?.Code ?? download.Classification.Code);
        }

        var body = download.Value;
        // The size compared is the byte count reported with the download, not a length read back
        // from the file.
        if (body.Bytes != envelope.PackageSize)
        {
            DeleteTmp(tmpPath);
            return StagingResult.Failed(StagingOutcome.SizeMismatch, "update_package_size_mismatch");
        }

        // Ordinal comparison is case-sensitive, so "AB12" and "ab12" count as a mismatch.
        if (!string.Equals(body.Sha256Hex, envelope.PackageSha256, StringComparison.Ordinal))
        {
            DeleteTmp(tmpPath);
            return StagingResult.Failed(StagingOutcome.HashMismatch, "update_package_hash_mismatch");
        }

        // overwrite: true replaces a package already staged under the same version.
        _fileSystem.Move(tmpPath, finalPath, overwrite: true);
        return StagingResult.Staged(finalPath, body.Sha256Hex);
    }

    /// <summary>
    /// Checks existence first, so it does nothing when no temporary file is left.
    /// </summary>
    private void DeleteTmp(string tmpPath)
    {
        if (_fileSystem.FileExists(tmpPath))
        {
            _fileSystem.DeleteFile(tmpPath);
        }
    }
}
