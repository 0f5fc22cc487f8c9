namespace Lanmedor.Core.Errors;

/// <summary>
/// What a JSON answer from the gateway means to a row.
///
/// Carries <see cref="IsKnownCode"/> alongside the class because the caller needs
/// both: the retry schedule disposes on the class, while the flag says whether the
/// class came from an enumerated code rather than from the status alone.
/// </summary>
public readonly record struct Classification(
    ErrorClass Class,
    string? Code,
    bool IsKnownCode);
