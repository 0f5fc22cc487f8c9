using System.Globalization;

using Lanmedor.Contracts;
using Lanmedor.Core;

namespace Lanmedor.FileContract;

/// <summary>
/// Writes <c>health.json</c> at its own place under <see cref="FileContractLayout.DataRoot"/>,
/// never under the transfer root (§2). Atomic by the same §4.2 ship, so a reader never sees a
/// torn file.
/// </summary>
public sealed class HealthWriter(FileContractLayout layout, IRpFileSystem fs)
{
    readonly FileContractLayout _layout = layout ?? throw new ArgumentNullException(nameof(layout));
    readonly IRpFileSystem _fs = fs ?? throw new ArgumentNullException(nameof(fs));

    /// <summary>
    /// Serializes the document, validates it before any byte is written, then ships it
    /// atomically. An invalid document surfaces as a false <c>IsValid</c>, and this turns that
    /// into the refusal it is.
    /// </summary>
    public async Task WriteAsync(HealthV1 health, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(health);
        var bytes = ContractJson.Serialize(health);
        // Validation comes before CreateDirectory and the write, so a refused document leaves the
        // previous health.json untouched.
        var verdict = ContractValidator.Validate(ContractSchema.HealthV1, bytes);
        if (!verdict.IsValid)
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture,
                $"health.json fails rp-health.v1 ({verdict.FailedKeyword} at '{verdict.FailedLocation}'); nothing was written."));

        // Reserved and guaranteed present, so a fresh dataRoot does not fail the first write.
        _fs.CreateDirectory(_layout.DataRoot);
        // overwrite: true because every call replaces the previous health snapshot in place.
        await AtomicFile.WriteAsync(_fs, _layout.HealthFile, bytes, overwrite: true, cancellationToken).ConfigureAwait(false);
    }
}
