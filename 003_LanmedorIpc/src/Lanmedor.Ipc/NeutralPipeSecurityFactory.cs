using System.IO.Pipes;

namespace Lanmedor.Ipc;

/// <summary>
/// The deterministic, platform-NEUTRAL <see cref="IPipeSecurityFactory"/> (Lanmedor.Settings#278 ADR 0011
/// round-9 DEV): a plain asynchronous byte-mode server stream with no explicit pipe ACL. Retained and
/// injectable so the secondary tier can pin the plain behaviour deterministically on every runner;
/// the primary tier runs <see cref="ProductionPipeSecurityFactory"/>.
///
/// HONEST NAME (kept load-bearing): the seam is named for exactly
/// what it is — NEUTRAL, never "previous": there is no previous shipping behaviour to preserve
/// (ADR 0011 round 9).
/// </summary>
public sealed class NeutralPipeSecurityFactory : IPipeSecurityFactory
{
    /// <summary>The deterministic seam, injectable exactly as the production one.</summary>
    public static readonly NeutralPipeSecurityFactory Instance = new NeutralPipeSecurityFactory();

    public NamedPipeServerStream CreateServerStream(string pipeName, int maxInstances, bool firstInstance)
    {
        ArgumentException.ThrowIfNullOrEmpty(pipeName);

        return new NamedPipeServerStream(
            pipeName,
            PipeDirection.InOut,
            maxInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous);
    }
}
