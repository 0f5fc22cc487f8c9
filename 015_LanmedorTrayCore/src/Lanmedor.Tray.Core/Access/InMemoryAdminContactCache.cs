using Lanmedor.Ipc;

namespace Lanmedor.Tray.Core.Access;

/// <summary>
/// The default. The last list is kept for this process only, so every start re-reads the directory,
/// which stays the source of truth.
/// </summary>
public sealed class InMemoryAdminContactCache : IAdminContactCache
{
    private GetAdminContactsResult? _contacts;

    public GetAdminContactsResult? Load() => _contacts;

    public void Save(GetAdminContactsResult contacts)
    {
        _contacts = contacts ?? throw new System.ArgumentNullException(nameof(contacts));
    }
}
