using System.Buffers;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Personal;
using Lanmedor.Tray.Core.Presenters;
using Lanmedor.Tray.Core.Setup;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.NotifyArea;
using Lanmedor.Tray.Views;
using Lanmedor.Tray.Views.Dialogs;
using Lanmedor.Tray.Views.Pages;

namespace Lanmedor.Tray.Views;

/// <summary>
/// The tray's main window: navigation, the dialog slot, close-to-tray.
/// Closing hides (the resident process keeps running); only an explicit tray exit will close it.
/// </summary>
/// <remarks>Created lazily by <see cref="TrayShell"/> on `ShowMainWindow`.</remarks>
internal sealed partial class MainWindow : Window
{
    private readonly ShellViewModel _shell;

    /// <summary>The page views: created once per page and reused on navigation.</summary>
    private readonly Dictionary<PageId, FrameworkElement> _pageViews = [];

    private IInputElement? _focusBeforeDialog;
    private bool _closing;

    /// <summary>Binds the shell view model and reacts to its state changes.</summary>
    public MainWindow(ShellViewModel shell)
    {
        // Subscriptions are never removed; the window lives as long as the shell view model it
        // listens to.
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        InitializeComponent();
        DataContext = shell;
        // nameof on a member access yields only "Current", so any "Current" change on the
        // navigator re-shows the page.
        shell.Navigator.PropertyChanged += OnNavigatorChanged;
        shell.Dialogs.PropertyChanged += OnDialogsChanged;
        PreviewKeyDown += OnPreviewKeyDown;
        // Renders whatever state the shell already holds, since no change event will announce it.
        ShowPage();
        ShowTopDialog();
    }

    /// <summary>Allows a genuine close (the single explicit exit path).</summary>
    public void AllowClose() => _closing = true;

    protected override void OnClosing(CancelEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Until AllowClose is called, every close request, including the title bar and Alt+F4,
        // becomes a hide. The window object survives, so reopening keeps its cached page views.
        if (!_closing)
        {
            e.Cancel = true;
            Hide();
        }

        base.OnClosing(e);
    }

    private void OnNavigatorChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellViewModel.Navigator.Current))
        {
            ShowPage();
        }
    }

    private void OnDialogsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellViewModel.Dialogs.Current))
        {
            ShowTopDialog();
        }
    }

    private void ShowPage()
    {
        var page = _shell.Navigator.Current;
        if (page is null)
        {
            // Cached views stay in the dictionary and are reused when a page becomes current
            // again.
            PageHost.Content = null;
            return;
        }

        // One instance per page, created once.
        if (!_pageViews.TryGetValue(page.Id, out var element))
        {
            element = PageViews.Create(page);
            _pageViews[page.Id] = element;
        }

        PageHost.Content = element;
    }

    private void ShowTopDialog()
    {
        var dialog = _shell.Dialogs.Current;
        if (dialog is null)
        {
            DialogHost.Content = null;
            DialogLayer.Visibility = Visibility.Collapsed;
            ShellRoot.IsEnabled = true;
            // Focus returns only once the last dialog is gone, to the element that held it before
            // the first dialog.
            if (_focusBeforeDialog is not null)
            {
                Keyboard.Focus(_focusBeforeDialog);
                _focusBeforeDialog = null;
            }

            return;
        }

        // The dialog element is created before focus and layer change: a dialog without a view is reported and closed,
        // and the shell stays enabled.
        FrameworkElement view;
        try
        {
            view = DialogViews.Create(dialog);
        }
        catch (InvalidOperationException fault)
        {
            _shell.Context.Faults.Report(fault);
            dialog.Close(null); // result-less close
            return;
        }

        // ??= keeps the focus from before the first dialog when one dialog replaces another,
        // instead of capturing an element inside the dialog layer.
        _focusBeforeDialog ??= Keyboard.FocusedElement;
        // Disabling the shell keeps mouse and Tab from reaching the page behind the dialog.
        ShellRoot.IsEnabled = false;
        DialogHost.Content = view;
        DialogLayer.Visibility = Visibility.Visible;
        // Queued on the dispatcher rather than run inside this change handler; the operation is
        // not awaited.
        _ = Dispatcher.BeginInvoke(() => view.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)));
    }

    /// <summary>The save strip's Save: the page proposes its draft.</summary>
    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (_shell.Navigator.Current is { } page)
        {
            // A fresh command per click; its task is discarded, not awaited.
            _ = new AsyncRelayCommand(page.SaveAsync, _shell.Context.Faults).ExecuteAsync();
        }
    }

    /// <summary>The save strip's Discard: the page reloads what the service holds.</summary>
    private void OnDiscard(object sender, RoutedEventArgs e)
    {
        if (_shell.Navigator.Current is { } page)
        {
            _ = new AsyncRelayCommand(page.DiscardAsync, _shell.Context.Faults).ExecuteAsync();
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled in the tunnelling preview, so Escape dismisses the top dialog before any control
        // inside it sees the key.
        if (e.Key == Key.Escape && _shell.Dialogs.Current is { } dialog)
        {
            dialog.Dismiss();
            e.Handled = true;
        }
    }
}

/// <summary>
/// Maps a navigation target to its page view. The view's <c>DataContext</c> is set once here to the page view model.
/// </summary>
internal static class PageViews
{
    /// <summary>Builds the control for a navigation target.</summary>
    public static FrameworkElement Create(PageViewModel page)
    {
        ArgumentNullException.ThrowIfNull(page);
        // An id outside this list throws, so a new PageId needs a case here.
        FrameworkElement element = page.Id switch
        {
            PageId.Overview => new OverviewPage(),
            PageId.Companies => new CompaniesPage(),
            PageId.Routing => new RoutingPage(),
            PageId.Updates => new UpdatesPage(),
            PageId.ChangeLog => new ChangeLogPage(),
            PageId.Settings => new SettingsPage(),
            PageId.Access => new AccessPage(),
            PageId.About => new AboutPage(),
            _ => throw new ArgumentOutOfRangeException(nameof(page), page.Id, "Unknown page."),
        };
        // MainWindow caches views per page id, so a view stays bound to the first view model seen
        // for its id.
        element.DataContext = page;
        return element;
    }
}
