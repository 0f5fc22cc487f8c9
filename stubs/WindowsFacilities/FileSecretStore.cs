// Stand-in for the DPAPI secret store (Lanmedor.Service.Windows DpapiSecretStore) on a machine
// without DPAPI: each company's key is a plain file in the data root's secrets folder, named as
// the Windows store names it, readable and writable by the owning account only.
using System.Runtime.Versioning;
using System.Text;
using Lanmedor.Core;
using Lanmedor.Engine;

namespace WindowsFacilities;

/// <summary>
/// Company keys in <c>&lt;secrets&gt;/&lt;folder key&gt;.key</c>: the folder is created with mode 0700
/// and each file with 0600, replaced whole through a temporary file.
/// </summary>
[UnsupportedOSPlatform("windows")]
public sealed class FileSecretStore : ISecretStore
{
    private const UnixFileMode OwnerOnlyFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    private const UnixFileMode OwnerOnlyFolder = OwnerOnlyFile | UnixFileMode.UserExecute;

    private readonly string _directory;

    public FileSecretStore(string secretsDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(secretsDirectory);
        _directory = Path.GetFullPath(secretsDirectory);
    }

    /// <summary>The file that holds a company's key.</summary>
    private string PathOf(string companyId) => Path.Join(_directory, SecretFileNames.For(companyId));

    public async Task<SecretString?> GetAsync(string companyId, CancellationToken cancellationToken)
    {
        var path = PathOf(companyId);
        if (!File.Exists(path))
        {
            return null;
        }

        var text = await File.ReadAllTextAsync(path, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
        return text.Length == 0 ? null : new SecretString(text);
    }

    public async Task SetAsync(string companyId, SecretString secret, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(secret);
        var path = PathOf(companyId);
        Directory.CreateDirectory(_directory, OwnerOnlyFolder);

        var temporary = path + ".tmp";
        File.Delete(temporary);
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, Share = FileShare.None, UnixCreateMode = OwnerOnlyFile };

        await using (var stream = new FileStream(temporary, options))
        {
            await stream.WriteAsync(Encoding.UTF8.GetBytes(secret.Reveal()), cancellationToken).ConfigureAwait(false);
            stream.Flush(flushToDisk: true);
        }

        File.Move(temporary, path, overwrite: true);
    }

    public Task DeleteAsync(string companyId, CancellationToken cancellationToken)
    {
        File.Delete(PathOf(companyId));
        return Task.CompletedTask;
    }
}
