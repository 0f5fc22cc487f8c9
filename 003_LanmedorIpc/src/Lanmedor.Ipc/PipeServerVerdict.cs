namespace Lanmedor.Ipc;

/// <summary>
/// The client's decision on whether the pipe it just opened is its own elevated installation's
/// service (Lanmedor.Settings#278, ADR 0010 §3 / NFR-328-15). A refusal carries a STABLE, machine-readable
/// code rather than a Win32 number: it surfaces to the operator and to recorded validation evidence,
/// and a numeric code invites stack-trace grepping
/// (TracedException.UserFacingMessage).
/// </summary>
public sealed record PipeServerVerdict(
    bool Trusted,
    string? RefusalCode)
{
    /// <summary>The server is this installation's own service.</summary>
    public static PipeServerVerdict Trust { get; } = new(Trusted: true, RefusalCode: null);

    /// <summary>Every consumer treats this like any other failed connect: no payload, no content,
    /// no further reconnect traffic (ADR 0010 §3 "client behaviour after failure").</summary>
    public static PipeServerVerdict Untrusted { get; } = new(Trusted: false, RefusalCode: "ipc_server_untrusted");
}
