using System;
using System.Threading;
using System.Threading.Tasks;
using Lanmedor.Tray.Core.Mvvm;

namespace Lanmedor.Tray.Core.Shell;

/// <summary>
/// A page inside the shell: the body area next to the category rail.
/// </summary>
/// <remarks>
/// Pages are presentation over the shared flows and never reimplement service calls.
/// </remarks>
public abstract class PageViewModel : ObservableObject
{
    private bool _hasUnsavedChanges;

    protected PageViewModel(PageId id, ShellContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        Id = id;
        Context = context;
        Title = UiStrings.Shell.Get(ShellKeys.Nav(id), context.Culture);
    }

    /// <summary>Which page this is.</summary>
    public PageId Id { get; }

    public ShellContext Context { get; }

    public string Title { get; }

    /// <summary>
    /// Whether the page shows the shared save strip; off unless a page opts in.
    /// </summary>
    public virtual bool SupportsSaveBar => false;

    /// <summary>Whether the page currently differs from what is saved.</summary>
    public bool HasUnsavedChanges
    {
        get => _hasUnsavedChanges;
        protected set => SetProperty(ref _hasUnsavedChanges, value);
    }

    /// <summary>The page gained focus; refresh whatever it reads from the service.</summary>
    public virtual Task OnNavigatedToAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Applies pending changes. No-op for pages without save.</summary>
    public virtual Task SaveAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Discards pending changes.</summary>
    public virtual Task DiscardAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
