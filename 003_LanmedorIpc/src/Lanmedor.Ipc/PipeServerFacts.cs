namespace Lanmedor.Ipc;

/// <summary>
/// The observed facts about the server end of an opened pipe and about the installation's service,
/// as evaluated by <see cref="PipeServerTrustRule.Evaluate"/>. <see cref="ProcessUserSid"/> and
/// <see cref="ProcessImagePath"/> are null when they could not be read.
/// </summary>
public sealed record PipeServerFacts(
    uint ServerProcessId,
    uint ServiceProcessId,
    string? ServiceAccount,
    string? ServiceBinaryPath,
    string? ProcessUserSid,
    string? ProcessImagePath);
