using System.Security.AccessControl;
using System.Security.Principal;
using Lanmedor.Core;

namespace Lanmedor.Service.Windows.Disk;

/// <summary>
/// The owner SID of a file.
///
/// <para>
/// A file whose owner cannot be read yields no owner rather than a guess.
/// </para>
/// </summary>
public sealed class WindowsFileOwnerReader : IFileOwnerReader
{
    public string? ReadOwnerSid(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        try
        {
            var info = new FileInfo(path);

            // A descriptor with no owner set also yields null here rather than an exception.
            return info.GetAccessControl(AccessControlSections.Owner)
                .GetOwner(typeof(SecurityIdentifier))?.Value;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only these failures of reading the descriptor mean "no owner"; any other exception
            // still propagates.
            return null;
        }
    }
}
