namespace Lanmedor.Tray.Core.Personal;

using Lanmedor.Contracts;
using Lanmedor.Ipc;
using System.Diagnostics.CodeAnalysis;
using Lanmedor.Settings;

/// <summary>
/// The one query the tray asks at logon: whether the local account is an administrator and how
/// many companies it may see.
/// </summary>
public static class AutostartAccess
{
    /// <summary>Ten seconds: a logon must not hang on a service that is still starting.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>The two facts the decision needs, or nulls when they could not be read in time.</summary>
    public static (bool? IsAdmin, int? VisibleCompanies) Facts(
        GetCallerCapabilitiesResult? answer) =>
        answer is null ? (null, null) : (answer.IsAdmin, answer.Companies?.Count);

    /// <summary>
    /// Asks once, on its own deadline. A caller's cancellation still surfaces as cancelled; the
    /// service's own silence reads as no facts, and the icon is then shown.
    /// </summary>
    [SuppressMessage("Reliability", "RP0059:Silent catch", Justification = "A timed-out answer is read as no facts.")]
    public static async Task<(bool? IsAdmin, int? VisibleCompanies)> QueryAsync(
        Func<CancellationToken, Task<GetCallerCapabilitiesResult?>> ask,
        TimeProvider time,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ask);
        ArgumentNullException.ThrowIfNull(time);
        using var deadline = new CancellationTokenSource(Timeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
        try
        {
            return Facts(await ask(linked.Token).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return (null, null);
        }
    }
}
