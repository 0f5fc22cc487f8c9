using System.Globalization;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.ViewModels.Overview;

namespace Lanmedor.Tray.Core.Presenters;

/// <summary>How a request to resume a company's paused lanes ended.</summary>
public enum ResetBreakerOutcome
{
    /// <summary>The confirmed change cleared the breaker.</summary>
    Reset,

    /// <summary>The service refused the reset or its confirmation.</summary>
    Refused,

    /// <summary>The user did not confirm; the proposal was cancelled.</summary>
    Cancelled,

    /// <summary>The service could not be asked, or did not answer in time.</summary>
    Unreachable,
}

/// <summary>The end of one breaker reset, with the service's reason code when it gave one.</summary>
public sealed record ResetBreakerReply(ResetBreakerOutcome Outcome, string? ReasonCode);

/// <summary>The words for a breaker reset that did not reset the breaker.</summary>
public static class ResetBreakerOutcomeUi
{
    public static string Message(ResetBreakerOutcome outcome, string? reasonCode, CultureInfo culture) => outcome switch
    {
        ResetBreakerOutcome.Cancelled => UiStrings.PagesB.Get("Change_Cancelled", culture),
        ResetBreakerOutcome.Unreachable when reasonCode is null => UiStrings.Tray.Get("ServiceUnreachable", culture),
        _ => UiStrings.PagesB.Format("Overview_ResumeRefused", culture, StateFormat.Reason(reasonCode ?? "unknown", culture)),
    };
}

/// <summary>How a refused runtime action is shown.</summary>
public static class RuntimeRefusalRule
{
    /// <summary>
    /// The tone of a resume that did not reset the breaker (its words are <see cref="ResetBreakerOutcomeUi.Message"/>'s);
    /// null when nothing went wrong (reset or cancelled).
    /// </summary>
    public static StatusText? Resume(ResetBreakerOutcome outcome, string? reasonCode) => outcome switch
    {
        ResetBreakerOutcome.Refused => new StatusText(string.Empty, StatusTone.Warning),
        ResetBreakerOutcome.Unreachable => new StatusText(string.Empty, StatusTone.Error),
        _ => null,
    };
}

/// <summary>Resource keys shared by the pages' info bars.</summary>
public static class UiText
{
    /// <summary>The info bar action that reads the service's state again.</summary>
    public const string RefreshNowKey = "Action_RefreshNow";
}
