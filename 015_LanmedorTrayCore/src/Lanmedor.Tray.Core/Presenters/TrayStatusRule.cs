namespace Lanmedor.Tray.Core.Presenters;

using Lanmedor.Contracts;
using DiskLevel = Lanmedor.Core.Disk.DiskLevel;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Settings;

/// <summary>One tray status. The reason code, when present, is the closed code the rule matched.</summary>
/// <param name="Kind">The status kind.</param>
/// <param name="ReasonCode">The closed reason code, or null.</param>
public sealed record TrayStatus(TrayStatusKind Kind, string? ReasonCode = null)
{
    /// <summary>The icon colour for the status.</summary>
    public TrayColour Colour =>
        Kind switch
        {
            TrayStatusKind.Connecting or TrayStatusKind.Unreachable => TrayColour.Grey,
            TrayStatusKind.Degraded or TrayStatusKind.Paused or TrayStatusKind.SelfCheckFailed
                or TrayStatusKind.DiskCritical => TrayColour.Red,
            TrayStatusKind.Ok => TrayColour.Green,
            _ => TrayColour.Amber,
        };

    /// <summary>The view tone for this status, so no surface maps one kind to another state.</summary>
    public StatusTone Tone =>
        this.Colour switch
        {
            TrayColour.Green => StatusTone.Ok,
            TrayColour.Amber => StatusTone.Warning,
            TrayColour.Red => StatusTone.Error,
            _ => StatusTone.Neutral,
        };

    /// <summary>True while the first-run contract considers setup incomplete.</summary>
    public bool SetupIncomplete =>
        Kind is TrayStatusKind.NotConfigured or TrayStatusKind.AwaitingFirstConnection;

    /// <summary>
    /// True only when the status is known: the service has answered. Connecting and Unreachable
    /// are not known.
    /// </summary>
    public bool IsKnown =>
        Kind is not TrayStatusKind.Connecting and not TrayStatusKind.Unreachable;
}

/// <summary>
/// The single rule that decides the tray's icon colour and headline from one snapshot.
/// Pure: the same snapshot always yields the same status. It reads only presentation state and
/// never invents a count.
/// </summary>
public static partial class TrayStatusRule
{
    /// <summary>
    /// The first matching rule, in this exact order. A pause stays its own status. A failed
    /// self-check never yields a green status.
    /// </summary>
    /// <param name="service">The IPC-service connection status.</param>
    /// <param name="state">The last state snapshot, or null before one was received.</param>
    /// <param name="settings">The current settings, or null before they were read.</param>
    public static TrayStatus Evaluate(
        ServiceStatusKind service,
        GetStateResult? state,
        RpSettingsV1? settings)
    {
        if (service == ServiceStatusKind.Connecting)
        {
            return new TrayStatus(TrayStatusKind.Connecting);
        }

        if (service == ServiceStatusKind.Unreachable)
        {
            return new TrayStatus(TrayStatusKind.Unreachable);
        }

        if (state is null)
        {
            return new TrayStatus(TrayStatusKind.Connecting);
        }

        if (service == ServiceStatusKind.Degraded || state.DegradedReasonCode is not null)
        {
            return new TrayStatus(TrayStatusKind.Degraded, state.DegradedReasonCode);
        }

        if (state.Companies.Count == 0 || string.IsNullOrWhiteSpace(settings?.Root))
        {
            return new TrayStatus(TrayStatusKind.NotConfigured);
        }

        if (state.Companies.FirstOrDefault(static c => c.OutboundPaused || c.InboundPaused) is { } paused)
        {
            return new TrayStatus(TrayStatusKind.Paused, paused.PauseCode);
        }

        IReadOnlyList<string>? failedChecks = state.FailedSelfChecks;
        if (failedChecks is { Count: > 0 })
        {
            return new TrayStatus(TrayStatusKind.SelfCheckFailed, failedChecks[0]);
        }

        if (state.DiskLevel == DiskLevel.Critical)
        {
            return new TrayStatus(TrayStatusKind.DiskCritical);
        }

        if (state.LastSuccessfulConnectionAtUtc is null)
        {
            return new TrayStatus(
                HasHealthSnapshot(state)
                    ? TrayStatusKind.AwaitingFirstConnection
                    : TrayStatusKind.NotConfigured);
        }

        if (state.FailedSelfChecks is null)
        {
            return new TrayStatus(TrayStatusKind.SelfCheckPending);
        }

        return state.DiskLevel == DiskLevel.Warning ? new TrayStatus(TrayStatusKind.DiskWarning) : new TrayStatus(TrayStatusKind.Ok);
    }

    /// <summary>The status headline for the context menu.</summary>
    public static StatusText Headline(TrayStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        string key = status.Kind switch
        {
            TrayStatusKind.Connecting => "Headline_Connecting",
            TrayStatusKind.Unreachable => "Headline_Unreachable",
            TrayStatusKind.Degraded => "Headline_Degraded",
            TrayStatusKind.NotConfigured => "Headline_NotConfigured",
            TrayStatusKind.AwaitingFirstConnection => "Headline_AwaitingConnection",
            TrayStatusKind.SelfCheckPending => "Headline_SelfCheckPending",
            TrayStatusKind.Paused => "Headline_Paused",
            TrayStatusKind.DiskWarning => "Headline_Warning",
            TrayStatusKind.Ok => "Headline_Ok",
            _ => "Headline_Error",
        };
        return new StatusText(key, status.Tone);
    }

    /// <summary>
    /// The compact dashboard chip text. The chip stays short; the detailed reason lives in the
    /// headline and the notification.
    /// </summary>
    public static StatusText Chip(TrayStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        string key = status.Kind switch
        {
            TrayStatusKind.Connecting => "Status_Connecting",
            TrayStatusKind.Unreachable => "Status_Unreachable",
            TrayStatusKind.Degraded => "Status_Degraded",
            TrayStatusKind.NotConfigured => "Chip_NotConfigured",
            TrayStatusKind.AwaitingFirstConnection => "Chip_Awaiting",
            _ => "Status_Running",
        };
        return new StatusText(key, status.Tone);
    }

    /// <summary>
    /// The notify-icon tooltip. Presenter output, so a screen reader can announce it and no key is
    /// left unresolved. Counts are shown only for the paused and running statuses when a count
    /// block is given; otherwise the chip (during setup) or the headline is shown. Cut to the
    /// maximum length.
    /// </summary>
    /// <param name="status">The open status.</param>
    /// <param name="counts">The count block, or null for the first-run statuses.</param>
    /// <param name="testMode">True when the service is in sandbox mode.</param>
    /// <param name="culture">The display language.</param>
    /// <param name="maxLength">The platform tooltip limit.</param>
    public static string Tooltip(
        TrayStatus status,
        TooltipCounts? counts,
        bool testMode,
        System.Globalization.CultureInfo culture,
        int maxLength = 127)
    {
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(culture);
        string name = UiStrings.Tray.Get("AppName", culture) +
            (testMode ? UiStrings.Tray.Get("TooltipSandboxMarker", culture) : string.Empty);
        string line = status.Kind switch
        {
            TrayStatusKind.Connecting => UiStrings.Tray.Get("AppName", culture),
            TrayStatusKind.Unreachable => UiStrings.Tray.Get("ServiceUnreachable", culture),
            TrayStatusKind.Paused or TrayStatusKind.DiskWarning or TrayStatusKind.Ok when counts is not null =>
                UiStrings.Tray.Format("TooltipTemplate", culture,
                    name, counts.Ok, counts.Total, counts.Paused),
            _ => UiStrings.Shell.Format("Tooltip_Status_Invariant", culture,
                name,
                UiStrings.Shell.Get((status.SetupIncomplete ? Chip(status) : Headline(status)).Key, culture)),
        };
        return line.Length <= maxLength ? line : line[..maxLength];
    }
}
