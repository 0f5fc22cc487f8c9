using System.Windows.Controls;

namespace Lanmedor.Tray.Views.Wizards;

/// <summary>
/// The authorization-audit dialog; the list is read-only and the confirm action lives in the view model.
/// </summary>
internal sealed partial class AuthorizationAuditDialog : UserControl
{
    public AuthorizationAuditDialog()
    {
        // Only loads the XAML; confirming is handled by the view model.
        InitializeComponent();
    }
}
