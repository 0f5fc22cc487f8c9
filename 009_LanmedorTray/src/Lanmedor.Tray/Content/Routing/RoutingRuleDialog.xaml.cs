using System.Windows.Controls;

namespace Lanmedor.Tray.Views.Routing;

/// <summary>New routing rule: a participant, a company and a target.</summary>
internal sealed partial class RoutingRuleDialog : UserControl
{
    /// <summary>
    /// Only loads the XAML; the dialog has no code-behind behavior.
    /// </summary>
    public RoutingRuleDialog() => InitializeComponent();
}
