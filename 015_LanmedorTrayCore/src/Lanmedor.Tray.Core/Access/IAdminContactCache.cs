using Lanmedor.Ipc;

namespace Lanmedor.Tray.Core.Access;

/// Where the last good read of the Admins & Support block is kept when the service is unreachable. One
/// fixed path per machine, so a repair or upgrade swap does not lose it the way a per-install folder
/// would; no secrets, and the served aggregate from read-model.v1 is what it holds.
public interface IAdminContactCache
{
    /// <c>null</c> when there is no cached copy, or the file is unreadable. The caller renders that as
    /// the hotline-missing state — cache unavailability is quiet, per the standard.
    GetAdminContactsResult? Load();

    void Save(GetAdminContactsResult contacts);
}
