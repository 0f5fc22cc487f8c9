using Lanmedor.Tray.Core.Services;

namespace Lanmedor.Tray.Core.ViewModels;

/// <summary>One row of the tray's compact setup checklist.</summary>
public sealed record FlyoutSetupItem(string Label, bool IsDone);

/// <summary>One company status line for the flyout's compact health summary.</summary>
public sealed record FlyoutCompanyRow(string CompanyId, bool IsSandbox, string StatusText, StatusTone Tone);
