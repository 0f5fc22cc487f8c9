/*
 * Lists the shell's pages in one fixed sequence and builds a new view model for a page id on each
 * call, passing in the shared context and throwing for any id outside the eight it handles.
 */
using System;
using System.Collections.Generic;
using Lanmedor.Tray.Core.ViewModels.Pages;

namespace Lanmedor.Tray.Core.Shell;

/// <summary>The fixed order of pages.</summary>
public static class PageRegistry
{
    /// <summary>
    /// Create's switch covers exactly these eight ids, so a page added here also needs an arm
    /// there; otherwise creating it throws only at runtime.
    /// </summary>
    public static IReadOnlyList<PageId> Order { get; } =
    [
        PageId.Overview,
        PageId.Companies,
        PageId.Routing,
        PageId.Updates,
        PageId.ChangeLog,
        PageId.Settings,
        PageId.Access,
        PageId.About,
    ];

    /// <summary>Creates a page's view model over the shared services.</summary>
    public static PageViewModel Create(PageId id, ShellContext context) => id switch
    {
        PageId.Overview => new OverviewPageViewModel(context),
        PageId.Companies => new CompaniesPageViewModel(context),
        PageId.Routing => new RoutingPageViewModel(context),
        PageId.Updates => new UpdatesPageViewModel(context),
        PageId.ChangeLog => new ChangeLogPageViewModel(context),
        PageId.Settings => new SettingsPageViewModel(context),
        PageId.Access => new AccessPageViewModel(context),
        PageId.About => new AboutPageViewModel(context),
        _ => throw new ArgumentOutOfRangeException(nameof(id), id, "Unknown page."),
    };
}
