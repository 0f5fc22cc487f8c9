using Lanmedor.Contracts.Settings;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Setup;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.ViewModels.Routing;
using Lanmedor.Tray.Core.ViewModels.Settings;

namespace Lanmedor.Tray.Core.ViewModels.Pages;

/// <summary>
/// Routing root setting and lane rules on the v1 continuous path.
/// </summary>
public sealed class RoutingPageViewModel : ServiceSettingsPageViewModel
{
    /// <summary>
    /// Initializes the page for the given shell context.
    /// </summary>
    /// <param name="context">The wired shell context the page reads and writes through.</param>
    public RoutingPageViewModel(ShellContext context)
        : this(context, null)
    {
    }

    /// <summary>
    /// The current rule rows in service order.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<RoutingRuleRow> Rules { get; } = [];

    internal RoutingPageViewModel(ShellContext context, IConfirmChangeDialog? confirm)
        : base(PageId.Routing, context, confirm)
    {
        AddRuleCommand = Context.Writes.Command(AddRuleAsync, Context.Faults, () => IsLoaded);
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsLoaded))
            {
                AddRuleCommand.NotifyCanExecuteChanged();
            }
        };
    }

    /// <summary>
    /// Whether there are no rules to show.
    /// </summary>
    public bool HasNoRules => Rules.Count == 0;

    /// <summary>
    /// Opens the add-rule editor.
    /// </summary>
    public AsyncRelayCommand AddRuleCommand { get; }

    /// <summary>
    /// The live service root ("nie je nastavený" when there is none).
    /// </summary>
    public string RootPath =>
        Baseline?.Root ?? LaneText.Get("Routing_RootNotSet", Context.Culture);

    /// <summary>
    /// Whether a root change is pending so the path shows with its "pending" label.
    /// </summary>
    public bool HasPendingRoot => Baseline?.PendingRoot is not null;

    /// <summary>
    /// The pending line when a change is pending; otherwise null.
    /// </summary>
    public string? PendingRootLine =>
        Baseline?.PendingRoot is { } pending
            ? LaneText.Format("Routing_RootPending", Context.Culture, pending)
            : null;

    /// <summary>
    /// The draft's root line when a new root is unsaved; otherwise null.
    /// </summary>
    public string? DraftRootLine
    {
        get
        {
            if (_draftRoot is { } draft && Baseline is { } baseline)
            {
                return baseline.Root is null
                    ? LaneText.Format("Routing_RootDraftFirst", Context.Culture, draft)
                    : string.Equals(draft, baseline.Root, StringComparison.Ordinal)
                        ? LaneText.Get("Routing_RootDraftClearPending", Context.Culture)
                        : LaneText.Format("Routing_RootDraftRestart", Context.Culture, draft);
            }

            return null;
        }
    }

    /// <summary>
    /// Whether a root is part of the draft so the Save action can appear.
    /// </summary>
    public bool HasDraftRoot => _draftRoot is not null;

    private string? _draftRoot;
    private string? _rootConversionNote;

    /// <summary>
    /// The path-conversion notice ("mapovaná jednotka Z: bola prepísaná na …")
    /// when the chosen folder substituted for a mapped drive, else null.
    /// </summary>
    public string? RootConversionNote
    {
        get => _rootConversionNote;
        private set
        {
            if (SetProperty(ref _rootConversionNote, value))
            {
                OnPropertyChanged(nameof(HasRootConversionNote));
            }
        }
    }

    /// <summary>
    /// Whether a conversion notice is showing.
    /// </summary>
    public bool HasRootConversionNote => RootConversionNote is not null;

    /// <summary>
    /// Stages the native folder picker's result as the draft root. A path on a
    /// mapped network drive is converted to its UNC path, and the notice says which
    /// substitution happened. A pick equal to the pending or applied root clears the draft.
    /// </summary>
    /// <param name="path">The operator-picked folder path.</param>
    public void ChooseRoot(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var resolved = MappedDrivePath.Resolve(path, Context.Drives);
        var basis = Baseline?.PendingRoot ?? Baseline?.Root;
        _draftRoot = string.Equals(resolved.Path, basis, StringComparison.Ordinal)
            ? null
            : resolved.Path;
        RootConversionNote = resolved.MappedFrom is { } drive
            ? UiStrings.Setup.Format("Root_MappedConverted_Text", Context.Culture, drive, resolved.Path)
            : null;

        RaiseRoot();
        DraftChanged();
    }

    /// <summary>
    /// Opens the edit dialog seeded with the row's current rule, validated
    /// against the other rules, and applies an affirmed result to the row.
    /// </summary>
    /// <param name="row">The row to edit.</param>
    /// <param name="cancellationToken">Stops the wait for the operator.</param>
    /// <returns>A task that completes when the dialog is resolved.</returns>
    public async Task EditRuleAsync(RoutingRuleRow row, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (Baseline is not { } baseline)
        {
            return;
        }

        var others = Rules.Where(r => !ReferenceEquals(r, row)).Select(r => r.Rule).ToList();
        var dialog = new RoutingRuleDialogViewModel(baseline, others, row.Rule, Context.Culture);
        if (await Context.Dialogs.ShowAsync(dialog, cancellationToken).ConfigureAwait(true)
            is true && dialog.Result is { } edited)
        {
            row.Rule = edited;
        }
    }

    /// <inheritdoc />
    protected override void LoadDraft(RpSettingsV1 baseline)
    {
        _draftRoot = null;
        RootConversionNote = null;
        Rules.Clear();
        foreach (var rule in baseline.Routing)
        {
            Rules.Add(NewRow(rule));
        }

        OnPropertyChanged(nameof(HasNoRules));
        RaiseRoot();
    }

    /// <inheritdoc />
    protected override IReadOnlyList<string> InputErrors() => [];

    /// <inheritdoc />
    protected override RpSettingsV1 BuildProposal(RpSettingsV1 baseline)
    {
        // A root chosen to equal the applied root stages the clear of a pending change.
        var withRoot = baseline;
        if (_draftRoot is { } draft)
        {
            withRoot = string.Equals(draft, baseline.Root, StringComparison.Ordinal)
                ? baseline with { PendingRoot = null }
                : Core.Settings.SettingsEdits.WithRoot(baseline, draft);
        }

        return Core.Settings.SettingsEdits.WithRouting(withRoot, [.. Rules.Select(r => r.Rule)]);
    }

    private async Task AddRuleAsync(CancellationToken cancellationToken)
    {
        if (Baseline is not { } baseline)
        {
            return;
        }

        var existing = Rules.Select(r => r.Rule).ToList();
        var dialog = new RoutingRuleDialogViewModel(baseline, existing, null, Context.Culture);
        if (await Context.Dialogs.ShowAsync(dialog, cancellationToken).ConfigureAwait(true)
            is true && dialog.Result is { } rule)
        {
            Rules.Add(NewRow(rule));
            OnPropertyChanged(nameof(HasNoRules));
            DraftChanged();
        }
    }

    private RoutingRuleRow NewRow(RoutingRuleV1 rule) =>
        new(rule, DraftChanged, EditRuleAsync, Context.Faults, Context.Writes);

    private void RaiseRoot()
    {
        OnPropertyChanged(nameof(RootPath));
        OnPropertyChanged(nameof(HasPendingRoot));
        OnPropertyChanged(nameof(PendingRootLine));
        OnPropertyChanged(nameof(DraftRootLine));
        OnPropertyChanged(nameof(HasDraftRoot));
    }
}
