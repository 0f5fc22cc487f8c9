namespace Lanmedor.Tray.Core.Presenters;

using System.Text.Json;
using Lanmedor.Contracts;
using Lanmedor.Core;

/// <summary>
/// Reads the service's last closed error code from the health document, for one tray headline.
/// Bounded and gated: a bounded file read, a closed-code shape check (a value that is not a code
/// name is not shown), and no raw text and no path ever leave as a value.
/// </summary>
public static partial class ServiceHealthReader
{
    /// <summary>Upper bound in bytes of the health record this read will load.</summary>
    public const long MaxBytes = 256 * 1024;

    /// <summary>The health document's closed last-error code, or null when there is none or it is unsafe.</summary>
    public static async Task<string?> TryReadReasonAsync(
        IRpFileSystem fileSystem, string path, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentException.ThrowIfNullOrEmpty(path);
        byte[] bytes;
        try
        {
            // A missing file means no reason to show, not a failure.
            if (!fileSystem.FileExists(path))
            {
                return null;
            }

            bytes = await fileSystem.ReadAllBytesAsync(path, MaxBytes, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        HealthV1? health;
        try
        {
            // Malformed JSON yields null; a literal null document leaves health null, which the
            // next step handles.
            health = JsonSerializer.Deserialize(bytes, ContractJsonContext.Default.HealthV1);
        }
        catch (JsonException)
        {
            return null;
        }

        string? code = health?.LastErrorCode;
        return code is not null && ClosedCode().IsMatch(code) ? code : null;
    }

    /// <summary>
    /// One lowercase letter, then up to 63 more, so 1 to 64 characters; \z, unlike $, also rejects
    /// a trailing newline.
    /// </summary>
    [global::System.Text.RegularExpressions.GeneratedRegex("^[a-z][a-z0-9_.]{0,63}\\z", global::System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial global::System.Text.RegularExpressions.Regex ClosedCode();
}
