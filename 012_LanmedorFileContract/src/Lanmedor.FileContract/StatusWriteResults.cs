namespace Lanmedor.FileContract;

/// <summary>The status file that answers an event, and whether this call wrote it (false: the same
/// event's file was already there, in its folder or in ACK).</summary>
public sealed record StatusWriteResult(string Path, bool Written);

/// <summary>One branch's answer to an installation warning: the file, or the fault that stopped it.</summary>
public sealed record BranchWriteResult(ErpBranch Branch, string? Path, FileFaultKind? Fault);
