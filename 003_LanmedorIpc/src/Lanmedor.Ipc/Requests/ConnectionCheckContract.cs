/*
 * Defines the request and result records for a connection check, plus string constants naming each
 * check and each reason it can report. A request may name a company, and the result lists items
 * that pair a check code with a status, an optional company, reason code and detail.
 */
namespace Lanmedor.Ipc;

public sealed record RunConnectionCheckRequest(string? CompanyId = null);

public sealed record ConnectionCheckItem(string Code, ConnectionCheckStatus Status, string? CompanyId, string? ReasonCode, string? Detail);

public sealed record RunConnectionCheckResult(IReadOnlyList<ConnectionCheckItem> Items);

public static class ConnectionCheckCodes
{
    public const string ServiceRunning = "service_running";
    public const string ServerReachable = "server_reachable";
    public const string KeyValid = "key_valid";
    public const string FoldersReady = "folders_ready";
    public const string ClockSkew = "clock_skew";
    public const string RoutingSet = "routing_set";

    /// <summary>
    /// Holds the six check codes in declaration order; a new code constant appears here only if it
    /// is also added to this list.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        ServiceRunning, ServerReachable, KeyValid, FoldersReady, ClockSkew, RoutingSet,
    ];
}

public static class ConnectionCheckReasons
{
    public const string RootNotConfigured = "root_not_configured";
    public const string NoCompany = "company_none";
    public const string KeyMissing = "key_missing";
    public const string RoutingNotSet = "routing_not_set";
    public const string RoutingNotApplicable = "routing_not_applicable";
    public const string ParticipantNone = "participant_none";
    public const string ClockUnmeasured = "clock_unmeasured";
    public const string ServiceNotReady = "service_not_ready";

    /// <summary>
    /// Holds all eight reason constants, built the same explicit way as the check-code list.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        RootNotConfigured, NoCompany, KeyMissing, RoutingNotSet, RoutingNotApplicable,
        ParticipantNone, ClockUnmeasured, ServiceNotReady,
    ];
}
