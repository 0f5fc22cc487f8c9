using Lanmedor.Contracts.Settings;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Personal;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.ViewModels.Settings;

namespace Lanmedor.Tray.Core.ViewModels.Pages;

/// <summary>
/// One language option: its code and how its name reads in its own language.
/// </summary>
public sealed record LanguageOption(UiLanguage Language, string Label);

/// <summary>
/// Settings on the v1 continuous path: the disk thresholds and the advanced
/// service settings draft through the standard path, while language and
/// autostart persist directly outside it — so neither can stage a restart.
/// The server and portal addresses are read-only.
/// </summary>
public sealed class SettingsPageViewModel : ServiceSettingsPageViewModel
{
    /// <summary>
    /// Initializes the page for the given shell context.
    /// </summary>
    /// <param name="context">The wired shell context the page reads and writes through.</param>
    public SettingsPageViewModel(ShellContext context)
        : this(context, null)
    {
    }

    /// <summary>
    /// The language choices, each reading in its own language.
    /// </summary>
    public IReadOnlyList<LanguageOption> Languages { get; }

    /// <summary>
    /// The chosen language; changing it persists at once.
    /// </summary>
    public LanguageOption SelectedLanguage
    {
        get => _language;
        set
        {
            if (value is not null && SetProperty(ref _language, value))
            {
                QueuePersonalSave();
            }
        }
    }

    /// <summary>
    /// Whether the app starts at Windows sign-in; changing it applies to the
    /// current user at once.
    /// </summary>
    public bool AutostartEnabled
    {
        get => _autostart;
        set
        {
            if (SetProperty(ref _autostart, value))
            {
                OnPropertyChanged(nameof(AutostartStateText));
                QueuePersonalSave();
            }
        }
    }

    /// <summary>
    /// How the autostart choice reads.
    /// </summary>
    public string AutostartStateText =>
        LaneText.Get(_autostart ? "Common_On" : "Common_Off", Context.Culture);

    /// <summary>
    /// Writes the per-user choices.
    /// </summary>
    public AsyncRelayCommand SavePersonalCommand { get; }

    private const long GiB = 1L << 30;

    private LanguageOption _language;
    private bool _autostart;
    private bool _personalLoaded;
    private bool _personalPending;

    /// <summary>
    /// Each text field's typed text and its loaded baseline, by property name.
    /// </summary>
    private readonly Dictionary<string, (string Text, string Baseline)> _fields =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Warning threshold — percent of capacity — as typed.
    /// </summary>
    public string WarningPercent
    {
        get => Field(nameof(WarningPercent));
        set => SetField(nameof(WarningPercent), value);
    }

    /// <summary>
    /// Warning threshold — free gigabytes — as typed.
    /// </summary>
    public string WarningGb
    {
        get => Field(nameof(WarningGb));
        set => SetField(nameof(WarningGb), value);
    }

    /// <summary>
    /// Critical threshold — percent of capacity — as typed.
    /// </summary>
    public string CriticalPercent
    {
        get => Field(nameof(CriticalPercent));
        set => SetField(nameof(CriticalPercent), value);
    }

    /// <summary>
    /// Critical threshold — free gigabytes — as typed.
    /// </summary>
    public string CriticalGb
    {
        get => Field(nameof(CriticalGb));
        set => SetField(nameof(CriticalGb), value);
    }

    /// <summary>
    /// Whether the advanced editor is open instead of the main settings.
    /// </summary>
    public bool IsAdvancedOpen
    {
        get => _isAdvancedOpen;
        private set
        {
            if (SetProperty(ref _isAdvancedOpen, value))
            {
                OnPropertyChanged(nameof(IsMainOpen));
            }
        }
    }

    /// <summary>
    /// Whether the main settings are showing; the opposite of
    /// <see cref="IsAdvancedOpen"/>.
    /// </summary>
    public bool IsMainOpen => !_isAdvancedOpen;

    /// <summary>
    /// Opens the advanced editor.
    /// </summary>
    public RelayCommand OpenAdvancedCommand { get; }

    /// <summary>
    /// Returns to the main settings without applying anything.
    /// </summary>
    public RelayCommand CloseAdvancedCommand { get; }

    /// <summary>
    /// The scan interval in seconds as typed.
    /// </summary>
    public string ScanInterval
    {
        get => Field(nameof(ScanInterval));
        set => SetField(nameof(ScanInterval), value);
    }

    /// <summary>
    /// The retry cap as typed.
    /// </summary>
    public string RetryCap
    {
        get => Field(nameof(RetryCap));
        set => SetField(nameof(RetryCap), value);
    }

    /// <summary>
    /// The SSE company cap as typed.
    /// </summary>
    public string SseMaxCompanies
    {
        get => Field(nameof(SseMaxCompanies));
        set => SetField(nameof(SseMaxCompanies), value);
    }

    /// <summary>
    /// The field's allowed range, shown as a hint under it.
    /// </summary>
    public string ScanIntervalHint { get; }

    /// <summary>
    /// The field's allowed range, shown as a hint under it.
    /// </summary>
    public string RetryCapHint { get; }

    /// <summary>
    /// The field's allowed range, shown as a hint under it.
    /// </summary>
    public string SseMaxHint { get; }

    /// <summary>
    /// Whether the service writes an inbound manifest; drafted through the
    /// settings path.
    /// </summary>
    public bool WriteInboundManifest
    {
        get => _writeInboundManifest;
        set
        {
            if (SetProperty(ref _writeInboundManifest, value))
            {
                OnPropertyChanged(nameof(WriteInboundManifestStateText));
                DraftChanged();
            }
        }
    }

    /// <summary>
    /// How the manifest choice reads.
    /// </summary>
    public string WriteInboundManifestStateText =>
        LaneText.Get(_writeInboundManifest ? "Common_On" : "Common_Off", Context.Culture);

    private bool _isAdvancedOpen;
    private bool _writeInboundManifest;

    /// <summary>
    /// The service API address, read-only.
    /// </summary>
    public string ServerUrl =>
        Baseline?.Server.BaseUrl ?? LaneText.Get("Common_NotSet", Context.Culture);

    /// <summary>
    /// The portal address, read-only.
    /// </summary>
    public string PortalUrl =>
        Baseline?.Server.PortalUrl ?? LaneText.Get("Common_NotSet", Context.Culture);

    internal SettingsPageViewModel(ShellContext context, IConfirmChangeDialog? confirm)
        : base(PageId.Settings, context, confirm)
    {
        Languages =
        [
            new LanguageOption(
                UiLanguage.Sk,
                LaneText.Get("Settings_Language_Sk_Invariant", Context.Culture)),
            new LanguageOption(
                UiLanguage.En,
                LaneText.Get("Settings_Language_En_Invariant", Context.Culture)),
        ];
        _language = Languages[0];

        SavePersonalCommand = new AsyncRelayCommand(SavePersonalAsync, Context.Faults);
        OpenAdvancedCommand = new RelayCommand(() => IsAdvancedOpen = true);
        CloseAdvancedCommand = new RelayCommand(() => IsAdvancedOpen = false);

        ScanIntervalHint = LaneText.Format(
            "Settings_RangeSeconds_Invariant",
            Context.Culture,
            5,
            30);
        RetryCapHint = LaneText.Format(
            "Settings_Range_Invariant",
            Context.Culture,
            10,
            2000);
        SseMaxHint = LaneText.Format(
            "Settings_Range_Invariant",
            Context.Culture,
            0,
            50);
    }

    /// <inheritdoc />
    public override async Task OnNavigatedToAsync(CancellationToken cancellationToken)
    {
        if (!_personalLoaded)
        {
            var personal = await Context.Personal
                .LoadAsync(cancellationToken).ConfigureAwait(true);

            _language = Languages.First(l => l.Language == personal.Language);
            _autostart = personal.AutostartEnabled;
            _personalLoaded = true;
            OnPropertyChanged(nameof(SelectedLanguage));
            OnPropertyChanged(nameof(AutostartEnabled));
            OnPropertyChanged(nameof(AutostartStateText));
        }

        await base.OnNavigatedToAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <inheritdoc />
    protected override void LoadDraft(RpSettingsV1 baseline)
    {
        Load(nameof(WarningPercent), Number(baseline.Disk.WarningPercent * 100));
        Load(nameof(WarningGb), Number(baseline.Disk.WarningBytes / (double)GiB));
        Load(nameof(CriticalPercent), Number(baseline.Disk.CriticalPercent * 100));
        Load(nameof(CriticalGb), Number(baseline.Disk.CriticalBytes / (double)GiB));
        Load(nameof(ScanInterval), baseline.ScanIntervalSeconds.ToString(Context.Culture));
        Load(nameof(RetryCap), baseline.RetryCap.ToString(Context.Culture));
        Load(nameof(SseMaxCompanies), baseline.SseMaxCompanies.ToString(Context.Culture));
        _writeInboundManifest = baseline.WriteInboundManifest;
        OnPropertyChanged(nameof(WriteInboundManifest));
        OnPropertyChanged(nameof(WriteInboundManifestStateText));
        OnPropertyChanged(nameof(ServerUrl));
        OnPropertyChanged(nameof(PortalUrl));
    }

    /// <inheritdoc />
    protected override IReadOnlyList<string> InputErrors()
    {
        var errors = new List<string>();

        void Check(bool parses, string labelKey)
        {
            if (!parses)
            {
                errors.Add(LaneText.Format(
                    "Settings_NumberInvalid",
                    Context.Culture,
                    LaneText.Get(labelKey, Context.Culture)));
            }
        }

        Check(TryDouble(nameof(WarningPercent), out _), "Settings_Disk_Warning");
        Check(TryDouble(nameof(WarningGb), out _), "Settings_Disk_Warning");
        Check(TryDouble(nameof(CriticalPercent), out _), "Settings_Disk_Critical");
        Check(TryDouble(nameof(CriticalGb), out _), "Settings_Disk_Critical");
        Check(TryInt(nameof(ScanInterval), out _), "Settings_ScanInterval");
        Check(TryInt(nameof(RetryCap), out _), "Settings_RetryCap");
        Check(TryInt(nameof(SseMaxCompanies), out _), "Settings_SseMax");
        return [.. errors.Distinct(StringComparer.Ordinal)];
    }

    /// <inheritdoc />
    protected override RpSettingsV1 BuildProposal(RpSettingsV1 baseline)
    {
        var disk = new DiskSettingsV1
        {
            WarningPercent = Edited(nameof(WarningPercent))
                && TryDouble(nameof(WarningPercent), out var wp) ? wp / 100 : baseline.Disk.WarningPercent,
            WarningBytes = Edited(nameof(WarningGb))
                && TryDouble(nameof(WarningGb), out var wg) ? Bytes(wg) : baseline.Disk.WarningBytes,
            CriticalPercent = Edited(nameof(CriticalPercent))
                && TryDouble(nameof(CriticalPercent), out var cp) ? cp / 100 : baseline.Disk.CriticalPercent,
            CriticalBytes = Edited(nameof(CriticalGb))
                && TryDouble(nameof(CriticalGb), out var cg) ? Bytes(cg) : baseline.Disk.CriticalBytes,
        };

        var scan = Edited(nameof(ScanInterval)) && TryInt(nameof(ScanInterval), out var s)
            ? s : baseline.ScanIntervalSeconds;
        var retry = Edited(nameof(RetryCap)) && TryInt(nameof(RetryCap), out var r)
            ? r : baseline.RetryCap;
        var sse = Edited(nameof(SseMaxCompanies)) && TryInt(nameof(SseMaxCompanies), out var c)
            ? c : baseline.SseMaxCompanies;

        var withAdvanced = Core.Settings.SettingsEdits.WithAdvanced(
            Core.Settings.SettingsEdits.WithDiskThresholds(baseline, disk), scan, retry, sse);
        return _writeInboundManifest == baseline.WriteInboundManifest
            ? withAdvanced
            : Core.Settings.SettingsEdits.WithInboundManifest(withAdvanced, _writeInboundManifest);
    }

    private void QueuePersonalSave()
    {
        if (!_personalLoaded)
        {
            return;
        }

        _personalPending = true;
        SavePersonalCommand.Execute(null);
    }

    private async Task SavePersonalAsync(CancellationToken cancellationToken)
    {
        while (_personalPending)
        {
            _personalPending = false;
            await Context.Personal.SaveAsync(
                new PersonalSettings(_language.Language, _autostart), cancellationToken)
                .ConfigureAwait(true);
        }
    }

    private string Field(string name) =>
        _fields.TryGetValue(name, out var entry) ? entry.Text : string.Empty;

    private void SetField(string name, string? value)
    {
        value ??= string.Empty;
        var baseline = _fields.TryGetValue(name, out var entry) ? entry.Baseline : string.Empty;
        if (entry.Text == value)
        {
            return;
        }

        _fields[name] = (value, baseline);
        OnPropertyChanged(name);
        DraftChanged();
    }

    private void Load(string name, string text)
    {
        _fields[name] = (text, text);
        OnPropertyChanged(name);
    }

    private bool Edited(string name) =>
        _fields.TryGetValue(name, out var entry)
            && !string.Equals(entry.Text, entry.Baseline, StringComparison.Ordinal);

    private bool TryDouble(string name, out double value) =>
        double.TryParse(
            Field(name).Trim(),
            System.Globalization.NumberStyles.Float,
            Context.Culture,
            out value) && double.IsFinite(value);

    private bool TryInt(string name, out int value) =>
        int.TryParse(
            Field(name).Trim(),
            System.Globalization.NumberStyles.Integer,
            Context.Culture,
            out value);

    private string Number(double value) => value.ToString("0.##", Context.Culture);

    private static long Bytes(double gib) =>
        gib is >= 0 and <= long.MaxValue / GiB
            ? (long)Math.Round(gib * GiB)
            : -1;
}
