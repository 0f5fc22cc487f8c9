namespace Lanmedor.Tray.Core.ViewModels.Pages;

public sealed partial class ChangeLogPageViewModel
{
    /// <summary>Whether the service named an older page.</summary>
    public bool HasOlder => _next is not null;
}
