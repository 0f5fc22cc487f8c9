using System.Security.Cryptography;
using System.Text;
using Lanmedor.Core;

namespace Lanmedor.FileContract;

/// <summary>
/// The per-root installation identity: the single value that makes instances sharing one root
/// one installation.
/// </summary>
public static class InstallationIdentity
{
    private const long MaxFileBytes = 256;

    /// <summary>
    /// Loads the installation id from <paramref name="path"/>. An overfull or corrupted file is
    /// discarded without unbounded reads, and a new id is created and written in its place.
    /// </summary>
    public static async Task<string> LoadOrCreateAsync(IRpFileSystem fs, string path,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(fs);
        ArgumentException.ThrowIfNullOrEmpty(path);

        if (fs.FileExists(path))
        {
            try
            {
                var existing = Encoding.UTF8.GetString(
                    await fs.ReadAllBytesAsync(path, MaxFileBytes, cancellationToken).ConfigureAwait(false)).Trim();
                // Anything else, including an empty or whitespace-only file, falls through and is
                // replaced by a new id.
                if (IsValid(existing))
                {
                    return existing;
                }
            }
            catch (FileTooLargeException)
            {
                // A swollen file is discarded like a corrupt one, never read to the end.
            }
        }

        // Sixteen random bytes become 32 lower-case hex digits, the exact form IsValid accepts, so
        // a fresh id is read back as valid.
        var id = Convert.ToHexStringLower(
            RandomNumberGenerator.GetBytes(16));

        // Overwrite is required because an invalid or oversized file may still sit at the path.
        await AtomicFile.WriteAsync(fs, path, Encoding.UTF8.GetBytes(id), overwrite: true, cancellationToken)
            .ConfigureAwait(false);
        return id;
    }

    /// <summary>32 lower-case hex digits.</summary>
    public static bool IsValid(string? id) =>
        id is { Length: 32 } && id.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');
}
