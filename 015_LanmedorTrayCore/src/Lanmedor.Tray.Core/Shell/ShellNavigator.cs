using System.Collections.ObjectModel;
using System.Globalization;
using Lanmedor.Tray.Core.Mvvm;

namespace Lanmedor.Tray.Core.Shell;

/// <summary>
/// One destination in the navigation list.
/// </summary>
public sealed class NavItemViewModel : ObservableObject
{
    private bool _isSelected;
    private bool _needsAttention;

    internal NavItemViewModel(PageId id, string label, AsyncRelayCommand select)
    {
        Id = id;
        Label = label;
        Select = select;
    }

    public PageId Id { get; }

    public string Label { get; }

    public AsyncRelayCommand Select { get; }

    public bool IsSelected { get => _isSelected; internal set => SetProperty(ref _isSelected, value); }

    public bool NeedsAttention { get => _needsAttention; internal set => SetProperty(ref _needsAttention, value); }

    public string? AttentionText { get; internal set; }
}

/// <summary>
/// §9.2: Navigates among the section pages. The page is selected, its
/// navigation callback runs, then the command completes.
///
/// <para>
/// Pages are created on demand through the factory supplied to
/// <see cref="Attach"/>. A page that throws on construction cannot be
/// entered: it stays out of the cache, so a retry constructs it afresh.
/// </para>
/// </summary>
public sealed class ShellNavigator : ObservableObject, IShellNavigation
{
    private Func<PageId, PageViewModel>? _create;
    private PageViewModel? _current;
    private readonly Dictionary<PageId, PageViewModel> _pages = [];

    public ShellNavigator(CultureInfo culture, IFaultReporter faults)
    {
        ArgumentNullException.ThrowIfNull(culture);
        ArgumentNullException.ThrowIfNull(faults);

        var items = new List<NavItemViewModel>();
        // Labels are read once in the given culture, and each command captures its own id.
        items.AddRange(PageRegistry.Order.Select(id =>
            new NavItemViewModel(
                id,
                UiStrings.Shell.Get(ShellKeys.Nav(id), culture),
                new AsyncRelayCommand(ct => NavigateAsync(id, ct), faults))));

        Items = new ReadOnlyCollection<NavItemViewModel>(items);
    }

    public IReadOnlyList<NavItemViewModel> Items { get; }

    /// <summary>
    /// Supplies page construction. Called once per window, after the shell
    /// context exists; selecting a page resolves its factory then.
    /// </summary>
    public void Attach(Func<PageId, PageViewModel> create)
    {
        ArgumentNullException.ThrowIfNull(create);

        // A second factory is refused rather than swapped in, since pages already cached came from
        // the first.
        if (_create is not null)
        {
            throw new InvalidOperationException("The page factory is already attached.");
        }

        _create = create;
    }

    public PageViewModel? Current { get => _current; private set => SetProperty(ref _current, value); }

    /// <summary>
    /// The page for <paramref name="id"/>, built on first use and then kept
    /// for the window's life (§9.2).
    /// </summary>
    public PageViewModel Page(PageId id)
    {
        if (!_pages.TryGetValue(id, out var page))
        {
            var page0 = (_create ?? throw new InvalidOperationException("No page factory is attached."))(id);

            // A page built for another id would be cached under this key and shown for the wrong
            // item; throwing here also keeps it out of the cache.
            if (page0.Id != id)
            {
                throw new InvalidOperationException($"The factory for {id} returned the {page0.Id} page.");
            }

            _pages[id] = page = page0;
        }

        return page;
    }

    /// <summary>
    /// Selects the page, runs its navigation callback and completes (§9.2).
    /// </summary>
    public async Task NavigateAsync(PageId id, CancellationToken cancellationToken)
    {
        var page = Page(id);
        // Current changes before the callback runs, so the page is already shown while
        // OnNavigatedToAsync is pending. If Page throws, Current and the selection stay as they
        // were.
        Current = page;

        // Clears every other item, so at most one item is selected; an id not in the list leaves
        // none selected.
        foreach (var item in Items)
        {
            item.IsSelected = item.Id == id;
        }

        await page.OnNavigatedToAsync(cancellationToken).ConfigureAwait(true);
    }
}
