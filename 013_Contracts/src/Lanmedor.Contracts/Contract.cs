namespace Lanmedor.Contracts;

/// <summary>
/// One externally consumed contract schema (architecture.md, SS. Version policy): distinct from a
/// msgPack handshake schema, which lives in the Control-plane contract library. The knob schemas
/// are configuration rather than exchanged messages and are not members of this catalogue.
/// </summary>
public enum ContractSchema
{
    /// <summary>outboundManifest.v1.</summary>
    OutboundManifestV1,

    /// <summary>inboundManifest.v1.</summary>
    InboundManifestV1,

    /// <summary>statusEvent.v1.</summary>
    StatusEventV1,

    /// <summary>health.v1.</summary>
    HealthV1,
}
