namespace Lanmedor.Core.Domain;

// The engine's own vocabularies. The queue stores each value by its name, so a name, once
// written, is never changed; the wire spellings are in WireNames and in Lanmedor.Contracts.

/// <summary>The document module of a branch: an identity component of its folders.</summary>
public enum ModuleId
{
    Pu,
    Ju,
    Skld,
    Serv,
}

/// <summary>The server mode a company runs in.</summary>
public enum CompanyMode
{
    Live,
    Sandbox,
}

/// <summary>One independent status axis of a document.</summary>
public enum Axis
{
    /// <summary>The hand-over to the server (the wire's Transfer axis).</summary>
    Submit,
    Validation,
    Delivery,
    Tdd,

    /// <summary>The receipt of an inbound document into the ERP's folder (the wire's Inbound axis).</summary>
    InboundReceive,
}

/// <summary>The state of one axis; the same eighteen ideas as the wire's AxisState.</summary>
public enum AxisState
{
    AcceptedByBelberia,
    RetryPending,
    PermanentError,
    Rejected,
    Unknown,
    Delivered,
    DeliveryError,
    NotRequired,
    NotStarted,
    Sent,
    Confirmed,
    RejectedByFs,
    NotFiled,
    CorrectionRequired,
    Withdrawn,
    Superseded,
    Stored,
    Acknowledged,
}

/// <summary>The direction a document travels.</summary>
public enum Direction
{
    Outbound,
    Inbound,
}

/// <summary>One of a company's two lanes.</summary>
public enum LaneKind
{
    Outbound,
    Inbound,
}

/// <summary>The status of a document's tax-data filing, as the server reports it.</summary>
public enum TddStatus
{
    NotRequired,
    Pending,
    Generated,
    Submitted,
    Accepted,
    Rejected,
    Failed,
    CorrectionRequired,
    Withdrawn,
    Superseded,
}

/// <summary>The status of one lifecycle phase, as the server reports it.</summary>
public enum PhaseStatus
{
    Pending,
    InProgress,
    Success,
    Failed,
    NotApplicable,
}
