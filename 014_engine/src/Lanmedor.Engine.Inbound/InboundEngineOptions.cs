using System;

namespace Lanmedor.Engine.Inbound
{
    /// <summary>How the inbound engine polls, leases, and keeps.</summary>
    public sealed record InboundEngineOptions
    {
        /// <summary>How long an empty or stuck pass waits before the next one.</summary>
        public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(60);

        /// <summary>Whether holding is enabled.</summary>
        public bool HoldEnabled { get; init; }

        /// <summary>Whether a held body also gets a manifest. Off by default.</summary>
        public bool WriteManifest { get; init; }

        /// <summary>The most leases taken in one pass.</summary>
        public int MaxLeasesPerPass { get; init; } = 500;

        /// <summary>The size ceiling on an XML body. 20 MiB.</summary>
        public long MaxXmlBytes { get; init; } = 20L * 1024 * 1024;

        /// <summary>How long a resolved quarantined body is kept.</summary>
        public TimeSpan ResolvedQuarantineRetention { get; init; } = TimeSpan.FromDays(7);

        /// <summary>The initial probe backoff delay.</summary>
        public TimeSpan ConfigurationProbeInitialDelay { get; init; } = TimeSpan.FromSeconds(60);

        /// <summary>The configured probe delay ceiling.</summary>
        public TimeSpan ConfigurationProbeMaxDelay { get; init; } = TimeSpan.FromHours(1);

        /// <summary>Reject a configuration whose poll interval, lease cap, body ceiling, probe
        /// backoff or retention is out of range.</summary>
        public void Validate()
        {
            // Accepts more than zero and up to one hour; the 60 s default falls in that range.
            if (PollInterval <= TimeSpan.Zero || PollInterval > TimeSpan.FromHours(1))
                throw new ArgumentOutOfRangeException(nameof(PollInterval), PollInterval, "poll_interval_invalid");
            // Both ends are inclusive: 1 and 10,000 pass.
            if (MaxLeasesPerPass is < 1 or > 10_000)
                throw new ArgumentOutOfRangeException(nameof(MaxLeasesPerPass), MaxLeasesPerPass,
                    "lease_cap_invalid");
            // The 20 MiB default is also the ceiling (20 × 1024 × 1024 = 20,971,520 bytes), so the
            // cap can be lowered but never raised.
            if (MaxXmlBytes is < 1 or > 20L * 1024 * 1024)
                throw new ArgumentOutOfRangeException(nameof(MaxXmlBytes), MaxXmlBytes, "xml_cap_invalid");
            // A max equal to the initial delay passes. Either fault is reported under the max
            // delay's name.
            if (ConfigurationProbeInitialDelay <= TimeSpan.Zero
                || ConfigurationProbeMaxDelay < ConfigurationProbeInitialDelay)
                throw new ArgumentOutOfRangeException(nameof(ConfigurationProbeMaxDelay),
                    ConfigurationProbeMaxDelay, "probe_backoff_invalid");
            // The 7-day default is the floor, so retention can be lengthened but never shortened.
            if (ResolvedQuarantineRetention < TimeSpan.FromDays(7))
                throw new ArgumentOutOfRangeException(nameof(ResolvedQuarantineRetention),
                    ResolvedQuarantineRetention, "retention_invalid");
        }
    }
}
