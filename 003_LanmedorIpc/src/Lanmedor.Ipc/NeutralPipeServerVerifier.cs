using System.IO.Pipes;

namespace Lanmedor.Ipc;

/// <summary>
/// The deterministic, platform-NEUTRAL <see cref="IPipeServerVerifier"/> (Lanmedor.Settings#278
/// ADR-0011 round 9 DEV injectable-seam): the no-extension behaviour — which conveyed NO
/// server identity at all, an absence never read as a trust grant — retained and injectable so
/// the secondary tier pins the neutral baseline deterministically on every runner. It answers
/// Untrusted, fail-closed, never Trust.
///
/// HONEST NAME (kept load-bearing): there is no previous
/// shipping behaviour to preserve (ADR 0011 round 9), so the neutral form is the contract's
/// neutral behaviour, fail-closed by design (Untrusted, no grant), not a compatibility shim.
/// </summary>
public sealed class NeutralPipeServerVerifier : IPipeServerVerifier
{
    private NeutralPipeServerVerifier()
    {
    }

    public static NeutralPipeServerVerifier Instance { get; } = new();

    public PipeServerVerdict Verify(NamedPipeClientStream connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        return PipeServerVerdict.Untrusted;
    }
}
