using Lanmedor.Core;
using Lanmedor.Engine.Monitoring.Alerts;

namespace Lanmedor.Engine.Monitoring.Outage
{
    /// <summary>
    /// A timer-driven server-outage clock (§13.2). It deliberately knows nothing of the API
    /// layer: the engine calls <see cref="RecordSuccess"/> after a successful poll or upload
    /// acknowledgement, and <see cref="TickAsync"/> on its own schedule. Firings are
    /// edge-triggered — one alert when the window is crossed, none again until the next
    /// success resets it.
    /// </summary>
    public sealed class OutageMonitor
    {
        private const string ReasonCode = "server_unreachable";
        private readonly AlertDispatcher _alerts;
        private readonly TimeProvider _time;
        private readonly TimeSpan _outageAfter;
        private DateTimeOffset? _lastSuccessUtc;
        private bool _alerted;

        public OutageMonitor(AlertDispatcher alerts, TimeProvider time, TimeSpan outageAfter)
        {
            ArgumentNullException.ThrowIfNull(alerts);
            ArgumentNullException.ThrowIfNull(time);
            // A zero or negative window would fire on the very first tick.
            ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(outageAfter, TimeSpan.Zero);

            _alerts = alerts;
            _time = time;
            _outageAfter = outageAfter;
            // The clock starts at construction, not at first success, so a server that is
            // down at launch still alerts after the window.
            _lastSuccessUtc = time.GetUtcNow();
        }

        public DateTimeOffset? LastSuccessUtc => _lastSuccessUtc;

        /// <summary>Resets the clock and re-arms the alert.</summary>
        public void RecordSuccess()
        {
            _lastSuccessUtc = _time.GetUtcNow();
            _alerted = false;
        }

        /// <returns><c>true</c> when the outage alert fired on this tick; re-ticks stay silent.</returns>
        public async Task<bool> TickAsync(CancellationToken cancellationToken)
        {
            // The alert fires once elapsed time reaches the window: with a 5-minute window and the
            // last success at t, a tick at t+5min fires and one at t+4m59s does not.
            if (_alerted || _lastSuccessUtc is not { } last
                || _time.GetUtcNow() - last < _outageAfter)
            {
                return false;
            }

            // The flag is set before the dispatch awaits, so an overlapping tick stays silent, and
            // a dispatch that throws leaves the alert suppressed until the next success.
            _alerted = true;
            await _alerts.NotifyOnlyAsync(
                new RpAlert(ReasonCode, null, AlertSeverity.Error), cancellationToken
            ).ConfigureAwait(false);
            return true;
        }
    }
}
