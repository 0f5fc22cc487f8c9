/*
 * Supplies the tray flyout's display values, all read live from a shared ShellContext. Most
 * getters recompute from the current snapshot and culture on each read, so the values stay current
 * without being cached. The constructor subscribes one handler to both the state and setup
 * sources, and that handler raises change notices for every derived property. The version, badge
 * and two action labels are resolved once at construction and are not re-raised.
 */
using Lanmedor.Tray.Core.Presenters;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Setup;
namespace Lanmedor.Tray.Core.ViewModels;
/// <summary>트레이 플라이아웃의 표시 상태 — 시스템 개요를 바인딩하고, 상태만 다시 그린다.</summary>
public sealed class FlyoutViewModel : ObservableObject
{
    private readonly ShellContext _context;

    public FlyoutViewModel(ShellContext context)
    {
        // The null check runs before the two subscriptions, so both sources always exist when
        // OnStateChanged fires.
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _context.State.PropertyChanged += OnStateChanged;
        _context.Setup.PropertyChanged += OnStateChanged;
        // These four labels use the culture as it is at construction, and OnStateChanged never
        // raises them, so they do not refresh later.
        BadgeText = UiStrings.Shell.Get("Badge_Test_Invariant", context.Culture);
        VersionText = UiStrings.Shell.Format("Header_Version", context.Culture, context.Build.Version);
        OpenMainLabel = UiStrings.Shell.Get("Action_OpenMain", context.Culture);
        PortalLabel = UiStrings.Shell.Get("Action_Portal", context.Culture);
    }

    public StatusText Headline => TrayStatusRule.Headline(_context.State.Overall);
    public string HeadlineText => UiStrings.Shell.Get(Headline.Key, _context.Culture);

    /// <summary>What setup still needs before the tray can be called healthy — shown instead
    /// of a green checklist over nothing to watch.</summary>
    public bool ShowSetup => _context.State.Overall.SetupIncomplete && _context.Writes.CanManage;
    /// <summary>
    /// This is the exact complement of ShowSetup, so exactly one of the two panels is visible at a
    /// time.
    /// </summary>
    public bool ShowCompanies => !ShowSetup;
    public string SetupTitle => UiStrings.Setup.Get("Flyout_SetupTitle", _context.Culture);
    public string SetupSubtitle => UiStrings.Setup.Get("Flyout_SetupSubtitle", _context.Culture);
    public IReadOnlyList<FlyoutSetupItem> SetupItems
    {
        get
        {
            var rows = new List<FlyoutSetupItem>();
            // A new list is built on every read. Each checklist item is localized by the key
            // "Flyout_Item_" plus its item name.
            rows.AddRange(SetupChecklist.Evaluate(_context.State.Settings, _context.State.Overall, _context.Setup.LastCheck)
                .Select(i => new FlyoutSetupItem(
                    UiStrings.Setup.Get($"Flyout_Item_{i.Item}", _context.Culture),
                    i.IsDone)));
            return rows.AsReadOnly();
        }
    }
    public string ContinueSetupLabel => UiStrings.Setup.Get("Flyout_Continue", _context.Culture);

    public string Subtitle
    {
        get
        {
            // With no snapshot yet, the subtitle is an empty string.
            if (_context.State.State is not { } snapshot) return string.Empty;
            // The relative time since the last successful connection is preferred. Without one, it
            // falls back to the snapshot's generation time converted to the local zone.
            return snapshot.LastSuccessfulConnectionAtUtc is { } last
                ? UiStrings.PagesB.Format("Flyout_LastContact", _context.Culture,
                    Lanmedor.Tray.Core.ViewModels.Overview.StateFormat.Ago(
                        last,
                        _context.Time.GetUtcNow(),
                        _context.Time.LocalTimeZone,
                        _context.Culture))
                : UiStrings.Shell.Format("Flyout_UpdatedAt", _context.Culture,
                    TimeZoneInfo.ConvertTime(snapshot.GeneratedAtUtc, _context.Time.LocalTimeZone));
        }
    }

    /// <summary>
    /// QueueSize stays null when there is no snapshot, and that null value is passed straight to
    /// StateFormat.Count.
    /// </summary>
    public string QueueText => UiStrings.PagesB.Format("Flyout_Queue", _context.Culture,
        Lanmedor.Tray.Core.ViewModels.Overview.StateFormat.Count(_context.State.State?.QueueSize, _context.Culture));

    public IReadOnlyList<FlyoutCompanyRow> Companies
    {
        get
        {
            var rows = new List<FlyoutCompanyRow>();
            // The snapshot may be null here, and CompanyStatusPresenter.Rows receives it as is.
            rows.AddRange(CompanyStatusPresenter.Rows(_context.State.State)
                .Select(r => new FlyoutCompanyRow(
                    r.CompanyId,
                    r.IsSandbox,
                    UiStrings.Shell.Get(r.Summary.Key, _context.Culture),
                    r.Summary.Tone)));
            return rows.AsReadOnly();
        }
    }
    /// <summary>The agent is reachable but holds no company yet — a distinct empty state, so
    /// "nothing to show" is not confused with "the tray lost its agent".</summary>
    public bool HasNoCompanies => _context.State.State?.Companies is { Count: 0 };
    public string NoCompaniesText => UiStrings.Shell.Get("Flyout_NoCompanies", _context.Culture);
    /// <summary>디스크 여유 비율. When the background has not reported it, the disk status is shown instead.</summary>
    public string DiskText
    {
        get
        {
            // A null percentage, or a missing snapshot, shows the disk status key wrapped in
            // "Flyout_Disk" instead of a percentage.
            if (_context.State.State?.DiskFreePercent is not { } percent)
            {
                return UiStrings.Shell.Format("Flyout_Disk", _context.Culture,
                    UiStrings.Shell.Get(StatusPresenter.Disk(_context.State.State).Key, _context.Culture));
            }
            return UiStrings.PagesB.Format("Flyout_DiskFree", _context.Culture,
                Lanmedor.Tray.Core.ViewModels.Overview.StateFormat.Percent(percent, _context.Culture));
        }
    }

    public string VersionText { get; }
    public string BadgeText { get; }
    public string OpenMainLabel { get; }
    public string PortalLabel { get; }
    public bool PortalAvailable => _context.State.PortalAvailable;

    /// <summary>State snapshot drives this panel — status and setup gap both.</summary>
    private void OnStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Sender and property name are ignored, so any change from either source re-raises every
        // live property. A new live property must be added here, or bound views will not update.
        OnPropertyChanged(nameof(Headline));
        OnPropertyChanged(nameof(HeadlineText));
        OnPropertyChanged(nameof(ShowSetup));
        OnPropertyChanged(nameof(ShowCompanies));
        OnPropertyChanged(nameof(SetupItems));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(Companies));
        OnPropertyChanged(nameof(HasNoCompanies));
        OnPropertyChanged(nameof(DiskText));
        OnPropertyChanged(nameof(QueueText));
        OnPropertyChanged(nameof(PortalAvailable));
    }
}
