namespace Lanmedor.Tray.Core.Access;

/// <summary>
/// Every presentation-side dependency the Access feature needs, grouped so the window and its badges
/// do not pick up a parameter per service. The default set is inert on purpose: a host that never wires
/// the Windows transport degrades to "the agent is not running" instead of reaching for it.
/// </summary>
public sealed record AccessUi
{
    public AccessUi()
    {
        Clients = UnavailableAccessClientFactory.Instance;
        DomainPicker = NoDomainAccountPicker.Instance;
        Clipboard = new NoClipboard();
        Helper = NoElevatedHelper.Instance;
        ContactCache = new InMemoryAdminContactCache();
        Identity = ProcessTrayIdentity.Instance;
    }

    public IAccessClientFactory Clients { get; init; }

    public IDomainAccountPicker DomainPicker { get; init; }

    public IClipboard Clipboard { get; init; }

    public IElevatedHelperLauncher Helper { get; init; }

    public IAdminContactCache ContactCache { get; init; }

    public ITrayIdentity Identity { get; init; }

    /// <summary>One prebuilt copy of the inert defaults.</summary>
    public static AccessUi Neutral { get; } = new();
}
