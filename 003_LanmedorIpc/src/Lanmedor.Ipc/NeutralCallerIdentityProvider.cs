using System.IO.Pipes;

namespace Lanmedor.Ipc;

/// <summary>
/// The deterministic, platform-NEUTRAL <see cref="ICallerIdentityProvider"/> (Lanmedor.Settings#278
/// ADR-0011 round 9 DEV injectable-seam): the no-extension baseline the secondary
/// tier pins and the reference every caller may fall back to explicitly. It
/// names this PROCESS's own principal from managed identity only — no Win32, no P/Invoke — and
/// makes no cross-process identity claim.
///
/// HONEST NAME (kept load-bearing): named for what it IS, never
/// "previous": there is no previous shipping behaviour to preserve (ADR 0011 round 9). The neutral
/// pseudo-principal is a machine-local HINT, never an authorization claim.
/// </summary>
public sealed class NeutralCallerIdentityProvider : ICallerIdentityProvider
{
    /// <summary>
    /// Shared instance. The class holds no state.
    /// </summary>
    public static readonly NeutralCallerIdentityProvider Instance = new NeutralCallerIdentityProvider();

    /// <summary>The prefix distinguishing this value from a genuine SID (§6 format rule): a
    /// neutral peer must never leak its machine user into a real-shaped <c>S-1-…</c> principal.</summary>
    public const string PseudoSidPrefix = "neutral:";

    /// <summary>
    /// The connection must be non-null but is not otherwise used. The result always names this
    /// process's user, never the pipe peer.
    /// </summary>
    public CallerPrincipal GetCallerPrincipal(NamedPipeServerStream connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // The prefix keeps the value from ever looking like an S-1- SID. No groups and no session
        // are attached.
        return new CallerPrincipal(
            PseudoSidPrefix + Environment.UserName,
            Environment.UserName,
            [],
            sessionId: null);
    }
}
