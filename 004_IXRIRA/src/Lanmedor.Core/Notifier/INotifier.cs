namespace Lanmedor.Core;

/// <summary>Delivers an alert: a pluggable sink for operator raises and clears.</summary>
/// <remarks>
/// Callers depend on this interface, not a concrete sink. There are two delivery
/// classes with opposite failure semantics:
/// <list type="bullet">
/// <item><see cref="NotifyAsync"/> is best-effort improvement telemetry. The caller
/// catches a delivery failure, logs it locally and moves on — a failed raise strands
/// nothing, because the work it reports is recoverable later from the archive, the
/// folder tree and the messages table.</item>
/// <item><see cref="ClearAsync"/> is the other class. A lease left held is a priority
/// fault that blocks progress for every instance until it is resolved, so the caller
/// retries the clear until it observes success — it is not best-effort per attempt.</item>
/// </list>
/// Nothing about message content goes into an alert — never envelope content, file
/// content, credentials or personal data; an alert carries only a code, a company
/// identifier and a severity.
/// </remarks>
public interface INotifier
{
    /// <summary>Delivers a raise for <paramref name="alert"/>.</summary>
    /// <param name="alert">The alert to raise.</param>
    /// <param name="cancellationToken">Cancellation of the delivery.</param>
    Task NotifyAsync(RpAlert alert, CancellationToken cancellationToken);

    /// <summary>Delivers a clear for the alert with code <paramref name="code"/> and
    /// company <paramref name="companyId"/>.</summary>
    /// <remarks>
    /// The default implementation completes without doing anything: a concrete sink only
    /// overrides this when its delivery model distinguishes a clear from a raise — for
    /// example, a webhook sink sending a resolved event rather than another firing one.
    /// </remarks>
    /// <param name="code">The stable alert code (one of the failure-behaviour category documents' codes).</param>
    /// <param name="companyId">The leasing company the alert concerns.</param>
    /// <param name="cancellationToken">Cancellation of the delivery.</param>
    Task ClearAsync(string code, string companyId, CancellationToken cancellationToken) =>
        Task.CompletedTask;
}
