namespace Lanmedor.Core;

/// <summary>One notifier alert: a stable code, the owning company, and the severity tier.</summary>
/// <param name="Code">The stable alert code (one of the failure-behaviour category documents' codes).</param>
/// <param name="CompanyId">The leasing company the alert concerns; null for the installation.</param>
/// <param name="Severity">The alert severity tier.</param>
public sealed record RpAlert(string Code, string? CompanyId, AlertSeverity Severity)
{
    /// <summary>An installation-wide alert: no company.</summary>
    public RpAlert(string code, AlertSeverity severity)
        : this(code, null, severity)
    {
    }
}
