using System.Windows;
using System.Windows.Media;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Presenters;
using Lanmedor.Tray.Core.Setup;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.ViewModels;

namespace Lanmedor.Tray.NotifyArea;

/// <summary>
/// The compact status panel a left click on the notify icon opens beside the taskbar. It hides
/// when it loses focus; the toggle keeps that same click from reopening it.
/// </summary>
internal sealed partial class FlyoutWindow : Window
{
    /// <summary>The gap kept from the taskbar and the screen edges, in device-independent pixels.</summary>
    private const double EdgeMargin = 8;

    private readonly ShellViewModel _shell;
    private readonly FlyoutToggle _toggle;

    public FlyoutWindow(ShellViewModel shell, FlyoutToggle toggle)
    {
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _toggle = toggle ?? throw new ArgumentNullException(nameof(toggle));
        InitializeComponent();
        DataContext = new FlyoutViewModel(shell.Context);
    }

    /// <summary>The Open button: the main window is wanted.</summary>
    public event EventHandler? OpenWindowRequested;

    /// <summary>Shows the flyout next to the notify icon that was clicked at <paramref name="click"/> (physical pixels).</summary>
    public void ShowAt(System.Drawing.Point click)
    {
        // The window must be shown and laid out before ActualWidth, ActualHeight and its DPI are
        // meaningful; hidden, they read as zero.
        Show();
        UpdateLayout();
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        var screen = System.Windows.Forms.Screen.FromPoint(click);
        var at = new PixelPoint(click.X, click.Y);
        var work = Pixels(screen.WorkingArea);
        // Sizes convert to physical pixels with rounding up. For example, 300 DIPs at scale 1.5
        // give 450 px.
        int width = (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX);
        int height = (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY);
        // 8 DIPs at scale 1.25 give a 10 px margin.
        int margin = (int)Math.Round(EdgeMargin * dpi.DpiScaleX);
        // A working area equal to the full bounds means no taskbar takes room on that screen, so
        // there is no taskbar edge to anchor to.
        PixelPoint place = screen.WorkingArea == screen.Bounds
            ? FlyoutPlacement.ComputeWithoutTaskbar(at, work, width, height, margin)
            : FlyoutPlacement.Compute(at, Pixels(screen.Bounds), work, width, height, margin);
        // The placement is in physical pixels and converts back to DIPs with the same scale.
        Left = place.X / dpi.DpiScaleX;
        Top = place.Y / dpi.DpiScaleY;
        // Activation gives the flyout focus, so that losing it later raises the deactivation that
        // hides it.
        Activate();
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        // A deactivation after the flyout was already hidden, as by the buttons below, is not
        // reported to the toggle.
        if (IsVisible)
        {
            Hide();
            _toggle.Hidden();
        }
    }

    private static PixelRect Pixels(System.Drawing.Rectangle r) => new(r.Left, r.Top, r.Width, r.Height);

    private void OnOpenMain(object sender, RoutedEventArgs e) => OpenWindowRequested?.Invoke(this, EventArgs.Empty);

    private void OnContinueSetup(object sender, RoutedEventArgs e)
    {
        // The flyout hides before the wizard opens so that it does not sit over it.
        Hide();
        _ = new AsyncRelayCommand(ct => _shell.Context.Setup.OpenAsync(SetupWizardStart.Resume, ct), _shell.Context.Faults).ExecuteAsync();
    }

    private void OnPortal(object sender, RoutedEventArgs e)
    {
        Hide();
        _ = new AsyncRelayCommand(async ct =>
        {
            await using var session = _shell.Context.Sessions.Open();
            await PortalLauncher.OpenAsync(session, _shell.Context.Urls, ct).ConfigureAwait(true);
        }, _shell.Context.Faults).ExecuteAsync();
    }
}
