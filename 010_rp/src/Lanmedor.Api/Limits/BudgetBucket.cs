namespace Lanmedor.Api.Limits;

/// <summary>The server's per-key hourly buckets (<see cref="ServerBuckets"/>); each call draws from one.</summary>
public enum BudgetBucket
{
    /// <summary>Document submissions.</summary>
    Submit,

    /// <summary>Reads of one outbound document's envelope.</summary>
    OutboundRead,

    /// <summary>The outbound changes feed.</summary>
    Feed,

    /// <summary>The inbound queue: lease, acknowledge, hold and release.</summary>
    Pull,

    /// <summary>Downloads of an inbound document's XML.</summary>
    InboundXml,

    /// <summary>Capabilities and notices.</summary>
    Meta,

    /// <summary>The account identity.</summary>
    Identity,

    /// <summary>The update manifest.</summary>
    UpdateManifest,

    /// <summary>The update package.</summary>
    UpdatePackage,

    /// <summary>Event-stream opens.</summary>
    StreamOpen,
}
