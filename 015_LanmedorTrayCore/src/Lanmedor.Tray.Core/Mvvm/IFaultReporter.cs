namespace Lanmedor.Tray.Core.Mvvm;

/// The shell's handler for unobserved ViewModel faults. Receiving one is only possible by design:
/// every async command converts its own faults to a phrase before they return.
/// The siphon carries the OWNING VIEWMODEL's <see cref="Lifetime"/> alongside the fault — the page that
/// started the read has left while the pipe is still answering, and a tab visit must not arm a banner for
/// another tab. Both arguments the siphon already gathers for its report, so the fault is both reported
/// and refused the way the page was refused.
/// </summary>
public interface IFaultReporter
{
    /// Whether the window is still up. The siphon gates its banner on this — gating the banner only would
    /// still start the shell at every page load after close, which is the failure the gate exists to avoid.
    CancellationToken Lifetime { get; }

    void Report(Exception fault);
}
