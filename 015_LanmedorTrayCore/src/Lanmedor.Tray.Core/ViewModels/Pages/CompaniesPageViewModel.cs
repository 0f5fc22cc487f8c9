/*
 * Turns the recorded settings and the live per-company lane state into one card per company, and
 * runs each card's demands against the service. Every card gets the same CompanyActions bundle,
 * whose callbacks lead back into this page. Each demand opens one session and reads the current
 * settings. It then checks that the company still exists and runs a dialog or a proposal. On
 * success it shows a saved message and refreshes the shared state. Cards are rebuilt on
 * construction, on navigation and whenever the shared state source reports that State or Settings
 * changed, and each card's expansion is carried across rebuilds by company id.
 */
using System.ComponentModel;
using System.Linq;
using Lanmedor.Contracts.Settings;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.ViewModels.Companies;
using Lanmedor.Tray.Core.ViewModels.Dialogs;
using Lanmedor.Tray.Core.ViewModels.Overview;

namespace Lanmedor.Tray.Core.ViewModels.Pages;

/// <summary>The Companies page: every company as a card, the header's add action, and the model
/// work on a card's demand (key entry, module editing, removal). Removal is warned and confirmed
/// first.</summary>
public sealed class CompaniesPageViewModel : PageViewModel
{
    /// <summary>
    /// Built once and handed to every card, so a card's key, module and removal demands call back
    /// into this page's private methods.
    /// </summary>
    private readonly CompanyActions _actions;
    private IReadOnlyList<CompanyCardViewModel> _cards = Array.Empty<CompanyCardViewModel>();
    /// <summary>
    /// Company ids whose cards are expanded, kept here because every rebuild creates new card
    /// objects; the ordinal comparison matches the id comparisons used elsewhere on the page.
    /// </summary>
    private readonly HashSet<string> _expanded = new(StringComparer.Ordinal);
    private InfoBarItem? _message;

    public CompaniesPageViewModel(ShellContext context)
        : base(PageId.Companies, context)
    {
        _actions = new CompanyActions(
            context.Faults,
            TestKeyAsync,
            StartChangeKeyAsync,
            EditModulesAsync,
            RemoveAsync) { Writes = context.Writes };
        AddCommand = context.Writes.Command(StartAddCompanyAsync, context.Faults);
        // Any State or Settings change on the shared source rebuilds the cards.
        Context.State.PropertyChanged += OnStateChanged;
        // Builds the cards straight away so the page has content before any navigation.
        Rebuild();
    }

    public AsyncRelayCommand AddCommand { get; }

    public IReadOnlyList<CompanyCardViewModel> Cards
    {
        get => _cards;
        private set => SetProperty(ref _cards, value);
    }

    public bool HasCards => Cards.Count > 0;

    public string EmptyText =>
        UiStrings.PagesB.Get(Context.State.Settings == null ? "Companies_NoSettings" : "Companies_Empty",
            Context.Culture);

    public InfoBarItem? Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    // ------------------------------------------------------------------ lifecycle

    public override Task OnNavigatedToAsync(CancellationToken cancellationToken)
    {
        // Rebuilding here also records which cards are currently expanded before replacing them.
        Rebuild();
        return Task.CompletedTask;
    }

    // -------------------------------------------------------------- the demands

    /// <summary>Add a company: the recorded settings are read under one live session and seeded
    /// into <see cref="AddCompanyDialogViewModel"/>, so the whole flow uses one connection.</summary>
    public async Task StartAddCompanyAsync(CancellationToken cancellationToken)
    {
        Message = null;
        // The session is disposed only when this method returns, after the dialog closes, so the
        // dialog's own calls go over this same connection.
        await using IServiceSession session = Context.Sessions.Open();

        string? failure;
        RpSettingsV1 settings;
        try
        {
            GetSettingsResult snapshot = await session.GetSettingsAsync(cancellationToken)
                .ConfigureAwait(true);
            settings = snapshot.Settings;
        }
        catch (Exception exception) when ((failure = StateFormat.Fault(exception, Context.Culture)) != null)
        {
            // The filter assigns the formatted text, so only exceptions that StateFormat.Fault
            // turns into text are caught here; any other exception propagates to the caller.
            Message = new InfoBarItem(StatusTone.Error, failure);
            return;
        }

        var dialog = new AddCompanyDialogViewModel(Context, session, settings);
        // Only an explicit true result counts as saved; any other result leaves the message
        // cleared and the state unrefreshed.
        if (await Context.Dialogs.ShowAsync(dialog, cancellationToken).ConfigureAwait(true) == true)
        {
            await SavedAsync(cancellationToken).ConfigureAwait(true);
        }
    }

    public Task StartChangeKeyAsync(string companyId, CancellationToken cancellationToken)
    {
        // Changing and testing a key share one dialog and differ only in this flag, which
        // TestKeyAsync passes as false.
        return KeyDialogAsync(companyId, true, cancellationToken);
    }

    private Task TestKeyAsync(string companyId, CancellationToken cancellationToken)
    {
        return KeyDialogAsync(companyId, false, cancellationToken);
    }

    private async Task KeyDialogAsync(string companyId, bool changeKey, CancellationToken cancellationToken)
    {
        await WithSettingsAsync(async (session, current) =>
        {
            var dialog = new CompanyKeyDialogViewModel(Context, session, current, companyId, changeKey);
            return await Context.Dialogs.ShowAsync(dialog, cancellationToken).ConfigureAwait(true) == true;
        }, companyId, cancellationToken).ConfigureAwait(true);
    }

    private async Task EditModulesAsync(string companyId, CancellationToken cancellationToken)
    {
        await WithSettingsAsync(async (session, current) =>
        {
            var dialog = new EditModulesDialogViewModel(Context, session, current, companyId);
            return await Context.Dialogs.ShowAsync(dialog, cancellationToken).ConfigureAwait(true) == true;
        }, companyId, cancellationToken).ConfigureAwait(true);
    }

    private async Task RemoveAsync(string companyId, CancellationToken cancellationToken)
    {
        await WithSettingsAsync(async (session, current) =>
        {
            // Drops the company and every routing entry that points at it; for example, with
            // companies A and B and routes for both, removing A leaves company B and only B's
            // routes.
            RpSettingsV1 proposed = current with
            {
                Companies = current.Companies.Where(c => !string.Equals(c.CompanyId, companyId, StringComparison.Ordinal)).ToList(),
                Routing = current.Routing.Where(r => !string.Equals(r.CompanyId, companyId, StringComparison.Ordinal)).ToList(),
            };
            var details = new ConfirmChangeDetails(
                false,
                UiStrings.PagesB.Format("Companies_RemoveWarning", Context.Culture, companyId),
                UiStrings.PagesB.Format("Companies_RemoveTitle", Context.Culture, companyId));
            // The proposal carries no key changes and goes through the shared confirmation, with a
            // warning and a title that both name the company.
            ChangeOutcome outcome = await ChangeConfirmation.ProposeAndConfirmAsync(
                Context, session,
                new ProposeChangeRequest(proposed, Array.Empty<KeyChangeWire>()),
                details, cancellationToken).ConfigureAwait(true);
            // Sets an error message unless the change was applied or cancelled.
            Report(outcome);
            return outcome.IsApplied;
        }, companyId, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Fetch the recorded settings under one live session, run <paramref name="action"/>
    /// on it, and refresh when it applied — <paramref name="action"/> reports whether it did.</summary>
    private async Task WithSettingsAsync(
        Func<IServiceSession, RpSettingsV1, Task<bool>> action,
        string companyId,
        CancellationToken cancellationToken)
    {
        Message = null;
        await using IServiceSession session = Context.Sessions.Open();

        string? failure;
        RpSettingsV1 current;
        try
        {
            GetSettingsResult snapshot = await session.GetSettingsAsync(cancellationToken)
                .ConfigureAwait(true);
            current = snapshot.Settings;
        }
        catch (Exception exception) when ((failure = StateFormat.Fault(exception, Context.Culture)) != null)
        {
            Message = new InfoBarItem(StatusTone.Error, failure);
            return;
        }

        // The company may have been removed since the cards were built, so an error is shown and
        // the state is refreshed to bring the cards up to date.
        if (!current.Companies.Any(c => string.Equals(c.CompanyId, companyId, StringComparison.Ordinal)))
        {
            Message = new InfoBarItem(StatusTone.Error, StateFormat.Reason("company_unknown", Context.Culture));
            await Context.State.RefreshAsync(cancellationToken).ConfigureAwait(true);
            return;
        }

        // The action runs while the session is still open and receives the settings that were just
        // read.
        if (await action(session, current).ConfigureAwait(true))
        {
            await SavedAsync(cancellationToken).ConfigureAwait(true);
        }
    }

    private async Task SavedAsync(CancellationToken cancellationToken)
    {
        Message = new InfoBarItem(StatusTone.Ok, UiStrings.PagesB.Get("Change_Saved", Context.Culture));
        // The refresh updates the shared state source, whose change notifications rebuild the
        // cards.
        await Context.State.RefreshAsync(cancellationToken).ConfigureAwait(true);
    }

    private void Report(ChangeOutcome outcome)
    {
        // A cancelled confirmation stays silent, so the message remains as cleared at the start of
        // the demand.
        if (!outcome.IsApplied && outcome.Kind != ChangeOutcomeKind.Cancelled)
        {
            Message = new InfoBarItem(StatusTone.Error,
                UiStrings.PagesB.Get("Change_Failed", Context.Culture), outcome.Describe(Context.Culture));
        }
    }

    // ------------------------------------------------------------------ building

    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes on the shared source are ignored.
        if (e.PropertyName == nameof(ServiceStateSource.State)
            || e.PropertyName == nameof(ServiceStateSource.Settings))
        {
            Rebuild();
        }
    }

    private void Rebuild()
    {
        // These two loops sync the set with the current cards: expanded ones are added and
        // collapsed ones removed, while ids with no current card keep their entry.
        foreach (CompanyCardViewModel card in Cards.Where(c => c.IsExpanded))
        {
            _expanded.Add(card.CompanyId);
        }

        foreach (CompanyCardViewModel card in Cards.Where(c => !c.IsExpanded))
        {
            _expanded.Remove(card.CompanyId);
        }

        IReadOnlyList<CompanyLaneSnapshot> lanes = Context.State.State?.Companies
            ?? Array.Empty<CompanyLaneSnapshot>();
        // One timestamp is shared by every card so they all show times against the same instant.
        DateTimeOffset now = Context.Time.GetUtcNow();
        var cards = (Context.State.Settings?.Companies ?? Array.Empty<CompanySettingsV1>())
            .Select(company =>
            {
                // A company with no matching lane snapshot gets a null lane.
                CompanyLaneSnapshot? lane = lanes.FirstOrDefault(
                    l => string.Equals(l.CompanyId, company.CompanyId, StringComparison.Ordinal));
                return new CompanyCardViewModel(company, lane, now, Context.Time.LocalTimeZone, Context.Culture, _actions)
                {
                    IsExpanded = _expanded.Contains(company.CompanyId),
                };
            })
            .ToList();
        // A lone card opens by default whenever no id is held as expanded, including after the
        // user collapsed it, because collapsing empties the set.
        if (cards.Count == 1 && _expanded.Count == 0)
        {
            cards[0].IsExpanded = true;
        }

        Cards = cards;
        // HasCards and EmptyText are computed properties, so their change notifications are raised
        // here by hand.
        OnPropertyChanged(nameof(HasCards));
        OnPropertyChanged(nameof(EmptyText));
    }
}
