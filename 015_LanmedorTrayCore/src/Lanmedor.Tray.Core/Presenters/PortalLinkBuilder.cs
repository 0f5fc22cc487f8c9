namespace Lanmedor.Tray.Core.Presenters;

using Lanmedor.Contracts.Settings;

/// <summary>
/// Turns the server block's portal URL into an openable address, or null when there is no safe one.
/// Absolute https only, with no user info, query or fragment: a launch hands the address to the
/// local shell, which must never receive a credential. Pure, so an empty slot, an unsafe scheme,
/// and an embedded secret are proven without a handler.
/// </summary>
public static class PortalLinkBuilder
{
    /// <summary>The openable portal address, or null when the slot is empty or unsafe.</summary>
    public static Uri? Build(ServerSettingsV1 server)
    {
        ArgumentNullException.ThrowIfNull(server);
        string? raw = server.PortalUrl;
        // An empty string counts as no portal, the same as null.
        if (raw is null or not { Length: > 0 })
        {
            return null;
        }

        // Relative or malformed text has no openable target, so it yields null instead of
        // throwing.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out Uri? uri))
        {
            return null;
        }

        // Uri reports the scheme in lower case, so HTTPS in any case passes; http and other
        // schemes do not.
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        // No embedded secret: a credential in the authority would leak through the address, a
        // history entry, and the operating system's address-editing surface.
        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            return null;
        }

        return uri;
    }
}
