using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Lanmedor.Core;
using Lanmedor.Engine;

namespace Lanmedor.Service.Windows.Security;

/// <summary>
/// Company keys protected with DPAPI in the machine scope under the <see cref="EntropyFile"/>, one
/// file per company in the data root's secrets folder, named by <see cref="SecretFileNames.For"/>.
/// </summary>
/// <remarks>
/// The folder is created at every start by <see cref="WindowsAclApplier.Apply"/>, with LocalSystem
/// and the Administrators as the only principals on its protected DACL. A file is replaced whole:
/// written under a temporary name, flushed, then moved over the old one. A file that no longer
/// unprotects reads as no key, and is logged, so the operator enters the key again.
/// </remarks>
public sealed partial class DpapiSecretStore : ISecretStore
{
    private const string TemporarySuffix = ".tmp";

    private readonly string _directory;
    private readonly EntropyFile _entropy;
    private readonly ILogger<DpapiSecretStore> _logger;

    public DpapiSecretStore(string secretsDirectory, EntropyFile entropy, ILogger<DpapiSecretStore> logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(secretsDirectory);
        _directory = secretsDirectory;
        _entropy = entropy ?? throw new ArgumentNullException(nameof(entropy));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public async Task<SecretString?> GetAsync(string companyId, CancellationToken cancellationToken)
    {
        var path = PathOf(companyId);
        if (!File.Exists(path))
        {
            return null;
        }

        byte[] protectedBytes;
        await using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true))
        {
            protectedBytes = new byte[stream.Length];
            await stream.ReadExactlyAsync(protectedBytes, cancellationToken).ConfigureAwait(false);
        }

        byte[] clear;
        try
        {
            clear = ProtectedData.Unprotect(protectedBytes, _entropy.Read(), DataProtectionScope.LocalMachine);
        }
        catch (CryptographicException)
        {
            LogUnreadable(SecretFileNames.For(companyId));
            return null;
        }

        try
        {
            return clear.Length == 0 ? null : new SecretString(Encoding.UTF8.GetString(clear));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    /// <inheritdoc />
    public async Task SetAsync(string companyId, SecretString secret, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(secret);
        var path = PathOf(companyId);

        var clear = Encoding.UTF8.GetBytes(secret.Reveal());
        byte[] protectedBytes;
        try
        {
            protectedBytes = ProtectedData.Protect(clear, _entropy.Read(), DataProtectionScope.LocalMachine);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
        }

        var temporary = path + TemporarySuffix;
        await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
        {
            await stream.WriteAsync(protectedBytes, cancellationToken).ConfigureAwait(false);
            stream.Flush(flushToDisk: true);
        }

        File.Move(temporary, path, overwrite: true);
    }

    /// <inheritdoc />
    public Task DeleteAsync(string companyId, CancellationToken cancellationToken)
    {
        File.Delete(PathOf(companyId));
        return Task.CompletedTask;
    }

    private string PathOf(string companyId) => Path.Join(_directory, SecretFileNames.For(companyId));

    [LoggerMessage(
        EventId = 14401,
        Level = LogLevel.Warning,
        Message = "Stored key {FileName} could not be unprotected; it reads as no key")]
    private partial void LogUnreadable(string fileName);
}
