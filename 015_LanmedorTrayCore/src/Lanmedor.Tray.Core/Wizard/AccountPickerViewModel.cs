using System.Globalization;
using Lanmedor.Core;
using Lanmedor.Tray.Core.Access;
using Lanmedor.Tray.Core.Mvvm;

namespace Lanmedor.Tray.Core.Wizard;

/// <summary>
/// One account in an access-list picker: the account itself, how the list shows it, and whether the screen
/// has picked it (Addon-35 §4's virtualized checked list).
/// </summary>
public sealed class AccountRow : ObservableObject
{
    private bool _isChecked;
    private readonly Action _changed;

    internal AccountRow(PickedAccount account, string? fullName, string kindLabel, Action changed)
    {
        Account = account;
        FullName = fullName;
        KindLabel = kindLabel;
        _changed = changed;
    }

    /// <summary>
    /// The account the row stands for.
    /// </summary>
    public PickedAccount Account { get; }

    /// <summary>
    /// The primary line — the account's own name.
    /// </summary>
    public string Name => Account.DisplayName;

    /// <summary>
    /// The secondary line, where the catalogue knows more than the bare name.
    /// </summary>
    public string? FullName { get; }

    /// <summary>
    /// A group or a user, worded.
    /// </summary>
    public string KindLabel { get; }

    /// <summary>
    /// Whether the user has picked it.
    /// </summary>
    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            if (SetProperty(ref _isChecked, value))
                _changed();
        }
    }
}

/// <summary>
/// The account picker an access screen carries (Addon-35 §4): a filterable, virtualized list of accounts
/// with a "Search the domain…" action, and one or many selection.
/// </summary>
public sealed class AccountPickerViewModel : ObservableObject
{
    private readonly bool _multiSelect;
    private readonly bool _groupsOnly;
    private readonly IDomainAccountPicker _domain;
    private readonly CultureInfo _culture;
    private bool _syncing;

    private readonly List<AccountRow> _all = [];
    private string _search = string.Empty;

    public AccountPickerViewModel(
        IReadOnlyList<LocalAccount> accounts,
        bool multiSelect,
        bool groupsOnly,
        IDomainAccountPicker domain,
        CultureInfo culture,
        IEnumerable<string>? preselected = null,
        Func<LocalAccount, bool>? include = null)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(domain);
        ArgumentNullException.ThrowIfNull(culture);

        _multiSelect = multiSelect;
        _groupsOnly = groupsOnly;
        _domain = domain;
        _culture = culture;

        var pre = preselected?.ToHashSet(StringComparer.Ordinal) ?? [];

        foreach (var account in accounts
                     .Where(a => (!groupsOnly || a.Kind == LocalAccountKind.Group) && (include?.Invoke(a) ?? true))
                     .OrderBy(a => a.Kind == LocalAccountKind.User ? 0 : 1)
                     .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var row = Row(new PickedAccount(account.Sid, account.Name, account.Kind), account.FullName);
            row.IsChecked = pre.Contains(account.Sid);
            _all.Add(row);
        }

        SearchDomainCommand = new RelayCommand(SearchDomain, () => _domain.IsAvailable);
    }

    /// <summary>
    /// The rows the current filter shows.
    /// </summary>
    public IReadOnlyList<AccountRow> Rows =>
    [
        .. _all.Where(r =>
            _search.Length == 0
            || r.Name.Contains(_search, StringComparison.CurrentCultureIgnoreCase)
            || (r.FullName?.Contains(_search, StringComparison.CurrentCultureIgnoreCase) ?? false))
    ];

    /// <summary>
    /// The filter box's entry.
    /// </summary>
    public string SearchText
    {
        get => _search;
        set
        {
            if (SetProperty(ref _search, (value ?? string.Empty).Trim()))
                OnPropertyChanged(nameof(Rows));
        }
    }

    /// <summary>
    /// Whether the list takes several checks or exactly one.
    /// </summary>
    public bool MultiSelect => _multiSelect;

    /// <summary>
    /// Whether the place has a domain whose catalogue the list can add from.
    /// </summary>
    public bool DomainAvailable => _domain.IsAvailable;

    public RelayCommand SearchDomainCommand { get; }

    /// <summary>
    /// The accounts the screen has picked, for the screen's decision.
    /// </summary>
    public IReadOnlyList<PickedAccount> Picked => [.. _all.Where(r => r.IsChecked).Select(r => r.Account)];

    /// <summary>
    /// Whether anything is picked.
    /// </summary>
    public bool HasSelection => _all.Any(r => r.IsChecked);

    /// <summary>
    /// Whether there is nothing to pick from at all.
    /// </summary>
    public bool IsEmpty => _all.Count == 0;

    internal event EventHandler? Changed;

    /// <summary>
    /// Adds accounts picked out of the domain — and checks them, since a search is how the picker reaches
    /// what the catalogue did not list.
    /// </summary>
    public void AddPicked(IEnumerable<PickedAccount> accounts)
    {
        ArgumentNullException.ThrowIfNull(accounts);

        foreach (var account in accounts)
        {
            if (_groupsOnly && account.Kind != LocalAccountKind.Group)
                continue;

            var row = _all.FirstOrDefault(r => string.Equals(r.Account.Sid, account.Sid, StringComparison.Ordinal));
            if (row is null)
            {
                row = Row(account, null);
                _all.Add(row);
            }

            row.IsChecked = true;
        }

        OnPropertyChanged(nameof(Rows));
    }

    private void SearchDomain() => AddPicked(_domain.Pick(_multiSelect, _groupsOnly));

    private AccountRow Row(PickedAccount account, string? fullName)
    {
        AccountRow row = null!;
        row = new AccountRow(
            account,
            fullName,
            UiStrings.Wizards.Get(account.Kind == LocalAccountKind.Group ? "Pick_KindGroup" : "Pick_KindUser", _culture),
            () => OnRowChanged(row));
        return row;
    }

    private void OnRowChanged(AccountRow changed)
    {
        if (_syncing)
            return;

        // A single-selection list keeps one row checked: checking another clears the rest (Addon-35 §4).
        if (!_multiSelect && changed is { IsChecked: true })
        {
            _syncing = true;
            foreach (var row in _all.Where(r => !ReferenceEquals(r, changed)))
                row.IsChecked = false;
            _syncing = false;
        }

        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(Picked));
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
