using System.Globalization;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.ViewModels.Dialogs;
using Lanmedor.Tray.Core.ViewModels.Overview;

namespace Lanmedor.Tray.Core.ViewModels.Pages;

/// <summary>
/// The authorization-audit dialog (W-9): the history of allow and refuse decisions
/// kept for this account, newest first, with an outcome filter and paging.
///
/// Opening it does not touch the pipe — the page loads on demand. There is no
/// export: the one way the dialog's text leaves the machine is the user's own
/// Copy-to-clipboard. The rows are already redacted on the producing side.
///
/// Paging: <c>Older</c> moves the cursor backwards by timestamp and keeps the
/// loaded rows (the list grows).
/// </summary>
public sealed class AuthorizationAuditViewModel : DialogViewModel
{
    /// <summary>Rows per page.</summary>
    public const int PageSize = 50;

    private readonly ShellContext _context;
    private readonly CultureInfo _culture;
    /// <summary>
    /// Null means the service named no older page, which disables Older.
    /// </summary>
    private DateTimeOffset? _nextBefore;
    private IReadOnlyList<AuditLineViewModel> _lines = Array.Empty<AuditLineViewModel>();
    private InfoBarItem? _message;
    /// <summary>
    /// "all" is never sent. It maps to a null outcome filter in the request.
    /// </summary>
    private string _outcome = "all";

    public AuthorizationAuditViewModel(ShellContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        _context = context;
        _culture = context.Culture;

        Title = UiStrings.Wizards.Get("W9_Title", _culture);
        // Uses the cursor from the last successful load. The gate is re-queried after every load
        // attempt.
        OlderCommand = new AsyncRelayCommand(
            ct => LoadAsync(_nextBefore, append: true, ct),
            context.Faults,
            canExecute: () => _nextBefore is not null);
        RefreshCommand = new AsyncRelayCommand(LoadAsync, context.Faults);
        // Copy is enabled only while at least one row is loaded.
        CopyCommand = new RelayCommand(Copy, () => _lines.Count > 0);
        CloseCommand = new RelayCommand(() => Close());

        Outcomes =
        [
            new AuditFilterOption("all", Get("W9_Filter_All")),
            new AuditFilterOption("allow", Get("W9_Filter_Allow")),
            new AuditFilterOption("refuse", Get("W9_Filter_Refuse")),
        ];
    }

    public string Title { get; }

    public IReadOnlyList<AuditFilterOption> Outcomes { get; }

    public string Outcome
    {
        get => _outcome;
        set
        {
            // Re-fetch from the first page with the new filter.
            if (SetProperty(ref _outcome, value)) _ = RefreshCommand.ExecuteAsync();
        }
    }

    public IReadOnlyList<AuditLineViewModel> Lines
    {
        get => _lines;
        private set => SetProperty(ref _lines, value);
    }

    public InfoBarItem? Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    public AsyncRelayCommand OlderCommand { get; }

    public AsyncRelayCommand RefreshCommand { get; }

    public new RelayCommand CopyCommand { get; }

    public new RelayCommand CloseCommand { get; }

    /// <summary>Loads the newest page with the current filter (the dialog's entry point).</summary>
    public Task LoadAsync(CancellationToken cancellationToken) => LoadAsync(null, append: false, cancellationToken);

    /// <summary>
    /// With append, the new page goes after the rows already shown. Without it, the new page
    /// replaces them.
    /// </summary>
    private async Task LoadAsync(DateTimeOffset? before, bool append, CancellationToken cancellationToken)
    {
        try
        {
            await using var client = _context.AccessUi.Clients.Open();
            var page = await client.GetAuthorizationAuditPageAsync(
                new GetAuthorizationAuditPageRequest(
                    before,
                    PageSize,
                    null,   // this account only — the server rule; the dialog is per-user
                    null,
                    _outcome == "all" ? null : _outcome),
                cancellationToken).ConfigureAwait(true);

            var page1 = page.Entries.Select(Sentence).ToList();
            // Each load assigns a new list instance, whether appending or replacing.
            Lines = append ? _lines.Concat(page1).ToList() : page1;
            // The server's NextBefore drives paging. Null ends it.
            _nextBefore = page.NextBefore;
            // The empty notice appears only when the whole list is empty, so an empty older page
            // below existing rows shows nothing.
            Message = Lines.Count == 0 ? new InfoBarItem(StatusTone.Neutral, Get("W9_Empty"), null) : null;
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or IpcRefusedException)
        {
            // On failure the rows and the cursor stay as they were, so Older can retry the same
            // page. A refusal shows its reason code; other failures show the generic unreachable
            // text.
            Message = new InfoBarItem(
                StatusTone.Error,
                Get("Wiz_Unreachable_Title"),
                exception is IpcRefusedException refused
                    ? StateFormat.Reason(refused.Error.Code, _culture)
                    : Get("Wiz_Unreachable_Text"));
        }

        // Runs after both success and failure, since either may change whether Older and Copy
        // apply.
        OlderCommand.NotifyCanExecuteChanged();
        CopyCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// One row as a sentence: "&lt;time&gt; — &lt;account[ (session N)]&gt; —
    /// &lt;action[ for company X]&gt; — &lt;allowed | refused: reason&gt;". Unknown
    /// messages get a fallback sentence instead of failing.
    /// </summary>
    internal AuditLineViewModel Sentence(AuthorizationAuditEntry entry)
    {
        // Converted to the zone Context.Time supplies, then written with the culture's short "g"
        // pattern.
        var local = TimeZoneInfo.ConvertTime(entry.Utc, _context.Time.LocalTimeZone);
        var time = local.ToString("g", _culture);

        var who = entry.Account ?? Get("W9_Unknown");
        if (entry.SessionId is { } session)
        {
            who = UiStrings.Wizards.Format("W9_Session", _culture, who, session);
        }

        // "(connection)" has its own key. Any other message becomes "W9_Msg_" plus the message. A
        // missing string returns the key itself, which selects the "W9_Msg_Other" fallback.
        var key = entry.Message == "(connection)" ? "W9_Msg_Connection" : "W9_Msg_" + entry.Message;
        var action = UiStrings.Wizards.Get(key, _culture);
        if (action == key) action = UiStrings.Wizards.Get("W9_Msg_Other", _culture);
        if (entry.CompanyId is { } company)
        {
            action = UiStrings.Wizards.Format("W9_ForCompany", _culture, action, company);
        }

        // Any outcome other than "allow" reads as a refusal and is painted with the warning tone.
        var allowed = entry.Outcome == "allow";
        var verdict = allowed
            ? Get("W9_Allowed")
            : UiStrings.Wizards.Format("W9_Refused", _culture, StateFormat.Reason(entry.Code, _culture));

        var text = UiStrings.Wizards.Format("W9_Line_Invariant", _culture, time, who, action, verdict);
        // The repeat suffix is added only for a count above 1. A count of 3 appends it; 1 or 0
        // appends nothing.
        if (entry.Count > 1) text += " " + UiStrings.Wizards.Format("W9_Times_Invariant", _culture, entry.Count);

        return new AuditLineViewModel(text, allowed ? StatusTone.Ok : StatusTone.Warning);
    }

    private string Get(string key) => UiStrings.Wizards.Get(key, _culture);

    private void Copy()
    {
        // The page's rows already passed redaction; the clipboard needs no
        // further masking.
        _context.AccessUi.Clipboard.SetText(string.Join(Environment.NewLine, _lines.Select(l => l.Text)));
    }
}

/// <summary>One outcome-filter choice (the stable id, the localized label).</summary>
public sealed record AuditFilterOption(string Id, string Label);
