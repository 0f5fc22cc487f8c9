namespace Lanmedor.Core.Errors;

/// <summary>What an answer from the server means to the row it concerns
/// (<see cref="ErrorClassifier"/>); the one vocabulary every caller disposes on.</summary>
public enum ErrorClass
{
    /// <summary>Done: the server has the document.</summary>
    Accepted,

    /// <summary>Retry the same request later.</summary>
    Transient,

    /// <summary>A human or a different document resolves it; retrying cannot.</summary>
    Permanent,

    /// <summary>The key, its scopes or the account is wrong: the company pauses.</summary>
    Configuration,

    /// <summary>The stream position is no longer valid: start the feed again.</summary>
    CursorInvalid,

    /// <summary>The inbound lease was lost: the document will be offered again.</summary>
    LeaseLost,
}

/// <summary>What <see cref="RetryPolicy.Decide"/> tells the caller to do with the row.</summary>
public enum RetryAction
{
    /// <summary>The row is done.</summary>
    Complete,

    /// <summary>The row ends in ERROR.</summary>
    MoveToError,

    /// <summary>The company's lane pauses; the row waits.</summary>
    PauseCompany,

    /// <summary>The row is tried again after the decision's delay.</summary>
    RetryLater,
}
