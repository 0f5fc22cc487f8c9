/*
 * Builds the confirm step for a proposed service change, plus the helpers that pick Slovak or
 * English text. For returns a new SharedConfirmChangeDialog bound to the shell context. Its
 * ConfirmAsync builds a dialog view model from the summary lines, the hash and the restart flag,
 * then shows it modally through the context's dialog service. LaneText picks one lane of a
 * SummaryLine by culture, and its other helpers send reason codes, tray labels and page strings
 * through that choice or through UiStrings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Lanmedor.Contracts.Settings;
using Lanmedor.Ipc;
using Lanmedor.Settings;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.ViewModels.Dialogs;
using Lanmedor.Tray.Core.ViewModels.Overview;

namespace Lanmedor.Tray.Core.ViewModels.Settings;

/// <summary>The shared confirm dialog for any service change: same
/// proposal/hash contract, same modal, the caller's lines.</summary>
public static class ConfirmChangeDialogs
{
    public static IConfirmChangeDialog For(ShellContext context) => new SharedConfirmChangeDialog(context);
}

internal sealed class SharedConfirmChangeDialog : IConfirmChangeDialog
{
    private readonly ShellContext _context;
    /// <summary>
    /// A null context fails here at construction, not later when a confirm is shown.
    /// </summary>
    public SharedConfirmChangeDialog(ShellContext context) => _context = context ?? throw new ArgumentNullException(nameof(context));

    public async Task<bool> ConfirmAsync(IReadOnlyList<SummaryLine> summary, string summaryHash, bool restartNeeded,
        CancellationToken cancellationToken)
    {
        var dialog = new ConfirmChangeDialogViewModel(summary, summaryHash, _context.Culture,
            new ConfirmChangeDetails(restartNeeded));
        // Acceptance alone is not enough: a decline ends the check early, and an accepted dialog
        // still counts only if the hash matches what was shown.
        return await _context.Dialogs.ShowAsync(dialog, cancellationToken).ConfigureAwait(true) == true
            && ChangeConfirmation.MatchesShown(summaryHash, dialog);
    }
}

/// <summary>Picks the Slovak or English lane of a line for the given
/// culture, and the shared text lookups built on it.</summary>
internal static class LaneText
{
    /// <summary>
    /// Only the exact two-letter name "sk" picks the Slovak lane, so sk-SK gets Sk while cs-CZ or
    /// en-US falls to En.
    /// </summary>
    public static string Pick(SummaryLine line, CultureInfo culture) =>
        string.Equals(culture.TwoLetterISOLanguageName, "sk", StringComparison.Ordinal)
            ? line.Sk : line.En;

    public static string Reason(string code, CultureInfo culture) =>
        Pick(ReasonText.Resolve(code), culture);

    /// <summary>
    /// The timeout text is simply the reason text for the code "ipc_timeout".
    /// </summary>
    public static string Timeout(CultureInfo culture) => Reason("ipc_timeout", culture);
    public static string Unreachable(CultureInfo culture) => Pick(TrayText.Label("ServiceUnreachable"), culture);
    public static string Get(string key, CultureInfo culture) => UiStrings.PagesC.Get(key, culture);
    public static string Format(string key, CultureInfo culture, params object?[] args) => UiStrings.PagesC.Format(key, culture, args);

    /// <summary>Renders a time in the user's own time zone.</summary>
    public static string LocalTime(DateTimeOffset utc, TimeProvider time, CultureInfo culture) =>
        TimeZoneInfo.ConvertTime(utc, time.LocalTimeZone).ToString("g", culture);
}
