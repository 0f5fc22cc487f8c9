namespace Lanmedor.Tray.Core.Presenters;

using System.Globalization;
using Lanmedor.Core;
using Lanmedor.Ipc;
using Lanmedor.Settings;

/// <summary>A notification with its text already resolved in one language.</summary>
/// <param name="Code">The closed code.</param>
/// <param name="CompanyId">The company it concerns, or null.</param>
/// <param name="Severity">How serious it is.</param>
/// <param name="AtUtc">When it happened.</param>
/// <param name="Text">The reason's plain-language paragraph.</param>
public sealed record LocalizedNotification(
    string Code,
    string? CompanyId,
    AlertSeverity Severity,
    DateTimeOffset AtUtc,
    string Text);

/// <summary>Decides which notifications become a toast and resolves their text. Pure.</summary>
public static class NotificationPresenter
{
    /// <summary>True when the notification should interrupt with a toast.</summary>
    public static bool IsToast(IpcNotification notification)
    {
        ArgumentNullException.ThrowIfNull(notification);
        return notification.Kind == IpcNotificationKind.Alert;
    }

    /// <summary>Resolves the notification's text in the user's language, with English as the floor.</summary>
    public static LocalizedNotification Localize(IpcNotification notification, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(notification);
        ArgumentNullException.ThrowIfNull(culture);
        SummaryLine line = ReasonText.Resolve(notification.Code);
        string text = culture.TwoLetterISOLanguageName == "sk" ? line.Sk : line.En;
        return new LocalizedNotification(
            notification.Code, notification.CompanyId, notification.Severity, notification.AtUtc, text);
    }
}
