// Stand-in for the file owner reader (Lanmedor.Service.Windows WindowsFileOwnerReader, which reads
// a file's owner SID from its security descriptor) on a machine without SIDs: the file's Unix
// owner, as the SID the local-accounts file gives that uid.
using Lanmedor.Core;
using Mono.Unix;

namespace WindowsFacilities;

/// <summary>The owner of a file as a SID of <see cref="LocalAccountsFile"/>; none when it cannot be read.</summary>
public sealed class UnixFileOwnerReader : IFileOwnerReader
{
    private readonly LocalAccountsFile _accounts;

    public UnixFileOwnerReader(LocalAccountsFile accounts)
    {
        _accounts = accounts ?? throw new ArgumentNullException(nameof(accounts));
    }

    public string? ReadOwnerSid(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        try
        {
            var info = new UnixFileInfo(path);
            return info.Exists ? _accounts.SidOfUid(info.OwnerUserId) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }
}
