using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Lanmedor.Tray.Core;
using Lanmedor.Tray.Core.Presenters;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Shell;

namespace Lanmedor.Tray.NotifyArea;

/// <summary>
/// The resident notify-area icon: its colour and tooltip follow the service's state, a left click
/// asks for the flyout, the menu opens the window, starts adding a company or exits, and toasts
/// show as balloon tips.
/// </summary>
internal sealed partial class NotifyIconHost : IToastService, IDisposable
{
    private const int IconSize = 16;

    private readonly ServiceStateSource _state;
    private readonly CultureInfo _culture;
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _headline;
    private Icon? _drawn;
    private bool _setupPromptShown;

    public NotifyIconHost(ServiceStateSource state, CultureInfo culture)
    {
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _culture = culture ?? throw new ArgumentNullException(nameof(culture));

        _headline = new ToolStripMenuItem { Enabled = false };
        var menu = new ContextMenuStrip();
        menu.Items.Add(_headline);
        menu.Items.Add(new ToolStripSeparator());
        // The events are read at click time, so handlers attached after construction are still
        // called.
        menu.Items.Add(UiStrings.Shell.Get("Action_OpenMain", culture), null, (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty));
        menu.Items.Add(UiStrings.Shell.Get("Menu_AddCompany", culture), null, (_, _) => AddCompanyRequested?.Invoke());
        menu.Items.Add(UiStrings.Shell.Get("Menu_Exit", culture), null, (_, _) => ExitRequested?.Invoke());

        _icon = new NotifyIcon { ContextMenuStrip = menu };
        _icon.MouseClick += OnMouseClick;
        _icon.BalloonTipClicked += OnBalloonTipClicked;
        _state.PropertyChanged += OnStateChanged;
        // The icon is drawn and the tooltip set before it becomes visible, so it never appears
        // blank.
        Refresh();
        _icon.Visible = true;
    }

    /// <summary>A left click on the icon, at the cursor's screen position in physical pixels.</summary>
    public event Action<Point>? Clicked;

    /// <summary>The menu's Open item.</summary>
    public event EventHandler? OpenRequested;

    /// <summary>The menu's Add company item.</summary>
    public event Action? AddCompanyRequested;

    /// <summary>The menu's Exit item.</summary>
    public event Action? ExitRequested;

    /// <summary>The setup prompt's balloon was clicked.</summary>
    public event Action? SetupPromptClicked;

    /// <summary>Shows a toast as a balloon tip.</summary>
    public void Show(string title, string text, StatusTone tone)
    {
        // Any ordinary toast replaces the setup prompt's balloon, so a later balloon click is not
        // taken as the prompt's.
        _setupPromptShown = false;
        _icon.ShowBalloonTip(0, title, text, tone switch
        {
            StatusTone.Error => ToolTipIcon.Error,
            StatusTone.Warning => ToolTipIcon.Warning,
            _ => ToolTipIcon.Info,
        });
    }

    /// <summary>Shows the once-per-installation setup prompt; clicking it opens the window.</summary>
    public void ShowSetupPrompt(string title, string text)
    {
        _icon.ShowBalloonTip(0, title, text, ToolTipIcon.Info);
        _setupPromptShown = true;
    }

    public void Dispose()
    {
        _state.PropertyChanged -= OnStateChanged;
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        _drawn?.Dispose();
    }

    private void OnMouseClick(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            Clicked?.Invoke(Cursor.Position);
        }
    }

    private void OnBalloonTipClicked(object? sender, EventArgs e)
    {
        if (_setupPromptShown)
        {
            // The flag is cleared first so that the prompt's action runs at most once per prompt.
            _setupPromptShown = false;
            SetupPromptClicked?.Invoke();
        }
    }

    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ServiceStateSource.Overall))
        {
            Refresh();
        }
    }

    /// <summary>Redraws the icon in the status colour (with the test-mode marker) and rewrites the tooltip and the menu's headline.</summary>
    private void Refresh()
    {
        TrayStatus status = _state.Overall;
        var snapshot = _state.State;
        // Without a snapshot there is no test-mode marker and no counts in the tooltip.
        bool testMode = snapshot is not null && IconStatePresenter.Compute(snapshot).TestModeMarker;
        TooltipCounts? counts = snapshot is null ? null : TooltipPresenter.Summarize(snapshot);

        _icon.Text = TrayStatusRule.Tooltip(status, counts, testMode, _culture);
        _headline.Text = UiStrings.Shell.Get(TrayStatusRule.Headline(status).Key, _culture);

        // The new icon is set before the old one is disposed, so the notify icon never holds a
        // disposed icon.
        var previous = _drawn;
        _drawn = Draw(status.Colour, testMode);
        _icon.Icon = _drawn;
        previous?.Dispose();
    }

    private static Icon Draw(TrayColour colour, bool testMode)
    {
        using var bitmap = new Bitmap(IconSize, IconSize);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var fill = new SolidBrush(colour switch
            {
                TrayColour.Green => Color.FromArgb(0x2E, 0x7D, 0x32),
                TrayColour.Amber => Color.FromArgb(0xF9, 0xA8, 0x25),
                TrayColour.Red => Color.FromArgb(0xC6, 0x28, 0x28),
                _ => Color.FromArgb(0x75, 0x75, 0x75),
            });
            // The 1 px inset keeps the anti-aliased edge inside the 16 px bitmap: the circle is 14
            // px across.
            graphics.FillEllipse(fill, 1, 1, IconSize - 2, IconSize - 2);
            if (testMode)
            {
                // The sandbox marker: a white square in the lower right corner.
                graphics.FillRectangle(Brushes.White, IconSize - 7, IconSize - 7, 6, 6);
                // The outline starts at 16 - 7 = 9 and spans 6 px, reaching x = 15, the last
                // column of the bitmap.
                graphics.DrawRectangle(Pens.Black, IconSize - 7, IconSize - 7, 6, 6);
            }
        }

        // GetHicon creates an unmanaged icon that nothing else frees. The clone is an owned copy,
        // so the handle is destroyed here.
        var handle = bitmap.GetHicon();
        try
        {
            using var borrowed = Icon.FromHandle(handle);
            return (Icon)borrowed.Clone();
        }
        finally
        {
            DestroyIcon(handle);
        }
    }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DestroyIcon(nint icon);
}
