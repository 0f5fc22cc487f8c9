using System.Globalization;
using Lanmedor.Contracts;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core.Lanes;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.ViewModels.Overview;

namespace Lanmedor.Tray.Core.ViewModels.Companies;

/// <summary>
/// One company card in the companies grid, carrying its two lane records:
/// a company renders its outbound lane and its inbound lane as separate lines.
/// </summary>
public sealed class CompanyCardViewModel : ObservableObject
{
    internal CompanyCardViewModel(
        CompanySettingsV1 company,
        CompanyLaneSnapshot? lane,
        DateTimeOffset nowUtc,
        TimeZoneInfo zone,
        CultureInfo culture,
        CompanyActions actions)
    {
        CompanyId = company.CompanyId;
        IsSandbox = company.Mode == CompanyMode.Sandbox;
        Initial = company.CompanyId[..1].ToUpperInvariant();
        ModeText = StateFormat.Mode(company.Mode, culture);
        Subtitle = UiStrings.PagesB.Format(
            "Companies_Subtitle", culture, company.CompanyId, ModeText);

        // Every branch on its own line, as typed.
        Modules = company.Branches.Count == 0
            ? StateFormat.Dash(culture)
            : string.Join(
                Environment.NewLine,
                company.Branches.Select(b => $"{b.Module} · {b.Dic}"));

        // The bridge's expiry wins when it has one; the operator's own entry is the
        // fallback.
        DateTimeOffset? expiry =
            lane?.KeyExpiresAtUtc ?? company.KeyExpiresAt;
        KeyText = UiStrings.PagesB.Format(
            "Companies_KeyMasked", culture,
            expiry is { } at
                ? UiStrings.PagesB.Format("Wizard_ValidUntil", culture,
                    StateFormat.Date(at, zone, culture))
                : UiStrings.PagesB.Get("Wizard_ExpiryUnknown", culture));

        Outbound = Lane(lane, outbound: true, culture);
        Inbound = Lane(lane, outbound: false, culture);

        // The red headline wins, then any key-expiry message.
        Headline = HeadlineOf(expiry, nowUtc, Outbound, culture);

        TestKeyCommand = actions.CompanyCommand(CompanyId, ct => actions.TestKeyAsync(CompanyId, ct));
        ChangeKeyCommand = actions.CompanyCommand(CompanyId, ct => actions.ChangeKeyAsync(CompanyId, ct));
        EditModulesCommand = actions.CompanyCommand(CompanyId, ct => actions.EditModulesAsync(CompanyId, ct));
        RemoveCommand = actions.Command(ct => actions.RemoveAsync(CompanyId, ct));
    }

    public string CompanyId { get; }

    public string Initial { get; }

    public bool IsSandbox { get; }

    public string ModeText { get; }

    public string Subtitle { get; }

    /// <summary>The single red headline that wins on this card, or null when quiet.</summary>
    public ToneText? Headline { get; }

    public bool HasHeadline => Headline != null;

    public string Modules { get; }

    public string KeyText { get; }

    public ToneText Outbound { get; }

    public ToneText Inbound { get; }

    private bool _isExpanded;

    /// <summary>Whether the card is shown expanded.</summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public AsyncRelayCommand TestKeyCommand { get; }

    public AsyncRelayCommand ChangeKeyCommand { get; }

    public AsyncRelayCommand EditModulesCommand { get; }

    public AsyncRelayCommand RemoveCommand { get; }

    /// <summary>
    /// One lane as operator text. Running is green; a stop is red with its reason
    /// and says nothing about any other lane.
    /// </summary>
    internal static ToneText Lane(CompanyLaneSnapshot? lane, bool outbound, CultureInfo culture)
    {
        if (lane == null)
        {
            return new ToneText(StateFormat.Dash(culture), StatusTone.Neutral);
        }

        bool paused = outbound ? lane.OutboundPaused : lane.InboundPaused;
        return paused
            ? new ToneText(
                UiStrings.PagesB.Format(
                    "Lane_PausedBecause", culture, StateFormat.Reason(lane.PauseCode, culture)),
                StatusTone.Error)
            : new ToneText(UiStrings.PagesB.Get("Lane_Running", culture), StatusTone.Ok);
    }

    /// <summary>
    /// The company's red headline is a paused outbound lane first, then the key-expiry
    /// message. Null when every lane is running with a comfortable key.
    /// </summary>
    private static ToneText? HeadlineOf(
        DateTimeOffset? expiresAt, DateTimeOffset nowUtc, ToneText outbound, CultureInfo culture)
    {
        if (outbound.Tone == StatusTone.Error)
        {
            return new ToneText(
                UiStrings.PagesB.Get("Companies_OutboundPaused", culture), StatusTone.Error);
        }

        return KeyExpiryText(expiresAt, nowUtc, culture);
    }

    /// <summary>The card's key-expiry message, or null outside the warning horizon.</summary>
    internal static ToneText? KeyExpiryText(DateTimeOffset? expiresAt, DateTimeOffset nowUtc, CultureInfo culture)
    {
        if (expiresAt is not { } at || at - nowUtc > KeyExpiryPolicy.Horizon)
        {
            return null;
        }

        return at <= nowUtc
            ? new ToneText(UiStrings.PagesB.Get("Companies_KeyExpired", culture), StatusTone.Error)
            : new ToneText(
                UiStrings.PagesB.Format(
                    "Companies_KeyExpiresIn", culture,
                    StateFormat.Days(StateFormat.DaysUntil(at, nowUtc).GetValueOrDefault(), culture)),
                StatusTone.Warning);
    }
}

/// <summary>
/// The card's four operations, wired through the page's <see cref="WriteGate"/>
/// when the page has one; without one each becomes a plain command.
/// </summary>
internal sealed record CompanyActions(
    IFaultReporter Faults,
    Func<string, CancellationToken, Task> TestKeyAsync,
    Func<string, CancellationToken, Task> ChangeKeyAsync,
    Func<string, CancellationToken, Task> EditModulesAsync,
    Func<string, CancellationToken, Task> RemoveAsync)
{
    public WriteGate? Writes { get; init; }

    public AsyncRelayCommand Command(Func<CancellationToken, Task> execute)
        => Writes?.Command(execute, Faults) ?? new AsyncRelayCommand(execute, Faults);

    public AsyncRelayCommand CompanyCommand(string companyId, Func<CancellationToken, Task> execute)
        => Writes?.CompanyCommand(companyId, execute, Faults) ?? new AsyncRelayCommand(execute, Faults);
}
