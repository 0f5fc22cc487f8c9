using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Lanmedor.Core;
using Lanmedor.Core.Disk;

namespace Lanmedor.Engine.Inbound
{
    /// <summary>
    /// The inbound engine's pre-write disk check: before a write the volume is measured and
    /// evaluated against the thresholds, and an alert is sent when the level worsens. A failed
    /// alert send propagates to the caller. A volume that cannot be measured is logged.
    /// </summary>
    public sealed partial class DiskPreWriteCheck : IInboundPreWriteCheck
    {
        private readonly IVolumeInfo _volumes;
        private readonly string _path;
        private readonly DiskThresholds _thresholds;
        private readonly INotifier _notifier;
        private readonly ILogger<DiskPreWriteCheck> _logger;
        private DiskLevel _lastLevel;

        /// <inheritdoc cref="DiskPreWriteCheck"/>
        public DiskPreWriteCheck(
            IVolumeInfo volumes,
            string path,
            DiskThresholds thresholds,
            INotifier notifier,
            ILogger<DiskPreWriteCheck> logger)
        {
            ArgumentNullException.ThrowIfNull(volumes);
            ArgumentException.ThrowIfNullOrEmpty(path);
            ArgumentNullException.ThrowIfNull(thresholds);
            ArgumentNullException.ThrowIfNull(notifier);
            ArgumentNullException.ThrowIfNull(logger);
            _volumes = volumes;
            _path = path;
            _thresholds = thresholds;
            _notifier = notifier;
            _logger = logger;
        }

        /// <summary>How many times the check has run.</summary>
        public int Measurements { get; private set; }

        /// <inheritdoc />
        public async Task BeforeWriteAsync(string? companyId, System.Threading.CancellationToken cancellationToken)
        {
            Measurements++;
            DiskLevel level;
            try
            {
                level = _thresholds.Evaluate(_volumes.GetSpace(_path));
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException
                or ArgumentException)
            {
                LogUnmeasurable(_logger, e.GetType().Name);
                return;
            }

            bool worsened = level > _lastLevel;
            _lastLevel = level;
            if (!worsened) return;
            string? code = DiskThresholds.ReasonCode(level);
            if (code is null) return;
            AlertSeverity severity = level == DiskLevel.Critical ? AlertSeverity.Error : AlertSeverity.Warning;
            await _notifier.NotifyAsync(new RpAlert(code, CompanyId: null, severity), cancellationToken)
                .ConfigureAwait(false);
        }

        [LoggerMessage(EventId = 11101, Level = LogLevel.Warning,
            Message = "Pre-write free-space check could not measure the volume ({Fault})")]
        private static partial void LogUnmeasurable(ILogger logger, string fault);
    }
}
