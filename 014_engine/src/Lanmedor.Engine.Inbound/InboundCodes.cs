namespace Lanmedor.Engine.Inbound
{
    /// <summary>
    /// The inbound engine's machine codes — stable names for alerting.
    /// </summary>
    public static class InboundCodes
    {
        /// <summary>
        /// Alerting keys on these string values, not on the field names, so a value can change only
        /// together with the alerts that match it.
        /// </summary>
        public const string HashMissing = "inbound_hash_missing";

        /// <summary>The body's SHA-256 does not match.</summary>
        public const string HashMismatch = "xml_sha256_mismatch";

        /// <summary>The body exceeds the configured size ceiling.</summary>
        public const string XmlTooLarge = "xml_too_large";

        /// <summary>The lane is withheld.</summary>
        public const string Withheld = "inbound_withheld";

        /// <summary>
        /// Not every value carries the inbound_ prefix, so match on the whole code rather than on a
        /// prefix.
        /// </summary>
        public const string MetadataIncomplete = "inbound_metadata_incomplete";
        public const string RoutingTargetUnconfigured = "routing_target_unconfigured";

        /// <summary>Records that were not acknowledged.</summary>
        public const string NotAcknowledged = "inbound_not_acknowledged";

        /// <summary>The integration credential is missing.</summary>
        public const string KeyMissing = "missing_integration_credential";
    }
}
