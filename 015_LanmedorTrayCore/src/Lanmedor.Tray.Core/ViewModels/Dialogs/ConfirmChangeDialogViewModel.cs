using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lanmedor.Settings;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.ViewModels.Overview;

namespace Lanmedor.Tray.Core.ViewModels.Dialogs
{
    /// <summary>Pure presentation for the confirmation window's non-summary parts.</summary>
    public sealed record ConfirmChangeDetails(
        bool RestartNeeded = false, string? Warning = null, string? Title = null);

    /// <summary>The outcome of a proposed settings change.</summary>
    public sealed record ChangeOutcome(
        ChangeOutcomeKind Kind,
        string? RefusalCode = null,
        IReadOnlyList<SettingsError>? Errors = null,
        long? SettingsVersion = null)
    {
        public bool IsApplied => Kind == ChangeOutcomeKind.Applied;

        /// <summary>Localized reason for <see cref="ChangeOutcome"/> refusals and failures.</summary>
        public string? Describe(CultureInfo culture)
        {
            return Kind switch
            {
                ChangeOutcomeKind.Refused => RefusalText(culture),
                ChangeOutcomeKind.TimedOut => StateFormat.Reason("ipc_timeout", culture),
                ChangeOutcomeKind.Unreachable => UiStrings.Tray.Get("ServiceUnreachable", culture),
                _ => null
            };
        }

        private string RefusalText(CultureInfo culture)
        {
            var codes = new List<string>();
            if (RefusalCode is not null)
            {
                codes.Add(RefusalCode);
            }

            foreach (var error in Errors ?? System.Array.Empty<SettingsError>())
            {
                if (!codes.Contains(error.Code))
                {
                    codes.Add(error.Code);
                }
            }

            return codes.Count == 0
                ? UiStrings.Tray.Get("UnexpectedError", culture)
                : string.Join(System.Environment.NewLine, ((IEnumerable<string>)codes)
                    .Select(code => StateFormat.Reason(code, culture)));
        }
    }

    /// <summary>The pure content of the secondary confirmation window.</summary>
    public sealed class ConfirmChangeDialogViewModel : DialogViewModel
    {
        public ConfirmChangeDialogViewModel(
            IReadOnlyList<SummaryLine> summary,
            string summaryHash,
            CultureInfo culture,
            ConfirmChangeDetails? details = null,
            string? actingAccount = null)
        {
            System.ArgumentNullException.ThrowIfNull(summary);
            System.ArgumentException.ThrowIfNullOrEmpty(summaryHash);
            System.ArgumentNullException.ThrowIfNull(culture);

            details ??= new ConfirmChangeDetails();

            ShownSummaryHash = summaryHash;
            Lines = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(summary,
                    line => StateFormat.Text(line, culture)));

            Title = details.Title ?? UiStrings.PagesB.Get("Confirm_Title", culture);
            Intro = UiStrings.PagesB.Get("Confirm_Intro", culture);
            Warning = details.Warning;
            RestartNeeded = details.RestartNeeded;
            RestartLabel = UiStrings.PagesB.Get("Confirm_Restart", culture);
            RestartText = UiStrings.PagesB.Get(
                details.RestartNeeded ? "Confirm_RestartNeeded" : "Confirm_RestartNotNeeded",
                culture);
            ActingAccountText = UiStrings.PagesB.Format(
                "Confirm_ActingAccount", culture, actingAccount ?? CurrentWindowsAccount());
            ConfirmLabel = UiStrings.PagesB.Get("Confirm_Confirm", culture);
            CancelLabel = UiStrings.PagesB.Get("Dialog_Cancel", culture);

            ConfirmCommand = new RelayCommand(() => Close(true));
            CancelCommand = new RelayCommand(() => Close());
        }

        public string Title { get; }
        public string Intro { get; }
        public IReadOnlyList<string> Lines { get; }
        public string ShownSummaryHash { get; }
        public string? Warning { get; }
        public bool HasWarning => !string.IsNullOrEmpty(Warning);
        public bool RestartNeeded { get; }
        public string RestartLabel { get; }
        public string RestartText { get; }
        public string ActingAccountText { get; }
        public string ConfirmLabel { get; }
        public string CancelLabel { get; }
        public RelayCommand ConfirmCommand { get; }
        public RelayCommand CancelCommand { get; }

        /// <summary>Acting account as shown on the screen.</summary>
        public static string CurrentWindowsAccount()
        {
            return System.Environment.UserDomainName + "\\" + System.Environment.UserName;
        }
    }
}
