/*
 * Pages through the service's change log, twenty rows at a time, opening a session for each
 * request. _current is the Before cursor of the rows shown, _next is the cursor the server gave
 * for older rows, and _newer stacks the cursors of pages left behind so Newer can walk back. Both
 * paging commands go through LoadAsync, which replaces the rows and cursors only when the fetch
 * succeeds; the caller then pushes or pops the stack. Navigating to the page reloads at _current,
 * so the position survives leaving and returning.
 */
using System.Collections.ObjectModel;
using System.IO;
using Lanmedor.Contracts.Settings;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.ViewModels.ChangeLog;
using Lanmedor.Tray.Core.ViewModels.Settings;

namespace Lanmedor.Tray.Core.ViewModels.Pages;

/// <summary>
/// The change-log page (the tray's left navigation): the service's record of what
/// changed, one page at a time.
///
/// The cursor paging: <c>GetChangeLogPageResult.NextBefore</c> is passed back as
/// <c>Before</c> — the move back in time is a push onto the local cursor stack;
/// forward is a pop.
/// </summary>
public sealed partial class ChangeLogPageViewModel : PageViewModel
{
    /// <summary>Rows per page.</summary>
    public const int PageSize = 20;

    /// <summary>
    /// Null means the newest page; this is the Before value that produced the rows now shown.
    /// </summary>
    private DateTimeOffset? _current;
    private DateTimeOffset? _next;
    /// <summary>
    /// Entries may be null, standing for the newest page, which is always the bottom of the stack
    /// when it is non-empty.
    /// </summary>
    private readonly Stack<DateTimeOffset?> _newer = new();
    private string? _error;
    /// <summary>
    /// Set on the first successful load so IsEmpty stays false before anything has been fetched.
    /// </summary>
    private bool _loaded;

    public ChangeLogPageViewModel(ShellContext context)
        : base(PageId.ChangeLog, context)
    {
        OlderCommand = new AsyncRelayCommand(
            OlderAsync,
            Context.Faults,
            canExecute: () => HasOlder);
        NewerCommand = new AsyncRelayCommand(
            NewerAsync,
            Context.Faults,
            canExecute: () => HasNewer);
    }

    public ObservableCollection<ChangeLogRow> Entries { get; } = new();

    public bool IsEmpty => _loaded && Entries.Count == 0;

    public bool HasNewer => _newer.Count > 0;

    public AsyncRelayCommand OlderCommand { get; }

    public AsyncRelayCommand NewerCommand { get; }

    public string? Error
    {
        get => _error;
        private set
        {
            if (SetProperty(ref _error, value)) OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => _error is not null;

    public override Task OnNavigatedToAsync(CancellationToken cancellationToken) => LoadAsync(_current, cancellationToken);

    private async Task OlderAsync(CancellationToken cancellationToken)
    {
        if (_next is not { } before) return;
        // Captured first because a successful load overwrites _current.
        var from = _current;
        if (await LoadAsync(before, cancellationToken).ConfigureAwait(true))
        {
            // Only committed moves touch the cursor stack: a refused request
            // changes nothing the page shows, so nothing to undo.
            _newer.Push(from);
            RaisePaging();
        }
    }

    private async Task NewerAsync(CancellationToken cancellationToken)
    {
        if (_newer.Count == 0) return;
        // Peek rather than Pop so a failed load leaves the stack as it was. Example: two Older
        // moves from the top push null, then T1; Newer loads T1 and pops, and the next Newer loads
        // null.
        if (await LoadAsync(_newer.Peek(), cancellationToken).ConfigureAwait(true))
        {
            _newer.Pop();
            RaisePaging();
        }
    }

    private async Task<bool> LoadAsync(DateTimeOffset? before, CancellationToken cancellationToken)
    {
        GetChangeLogPageResult page;
        try
        {
            await using var session = Context.Sessions.Open();
            page = await session.GetChangeLogPageAsync(new GetChangeLogPageRequest(before, PageSize), cancellationToken)
                .ConfigureAwait(true);
        }
        catch (IpcTimeoutException)
        {
            // IPC timeouts get their own text; other I/O and timeout failures read as unreachable,
            // and any other exception leaves this method.
            Error = LaneText.Timeout(Context.Culture);
            return false;
        }
        catch (Exception exception) when (exception is IOException or TimeoutException)
        {
            Error = LaneText.Unreachable(Context.Culture);
            return false;
        }

        // Reached only after a successful fetch, so a failure keeps the earlier rows and cursors
        // on screen beside the error.
        Error = null;
        _current = before;
        _next = page.NextBefore;
        _loaded = true;
        Entries.Clear();
        foreach (var entry in page.Entries)
        {
            Entries.Add(ChangeLogPresenter.Row(entry, Context.Time, Context.Culture));
        }
        // IsEmpty is computed, so its change is raised by hand.
        OnPropertyChanged(nameof(IsEmpty));
        RaisePaging();
        return true;
    }

    private void RaisePaging()
    {
        OnPropertyChanged(nameof(HasOlder));
        OnPropertyChanged(nameof(HasNewer));
        OlderCommand.NotifyCanExecuteChanged();
        NewerCommand.NotifyCanExecuteChanged();
    }
}
