using Lanmedor.Ipc;

namespace Lanmedor.Tray.Core.Services;

/// <summary>
/// A company's lanes collapsed into one glanceable row — sandbox, or either lane
/// paused. Nothing here names a mailbox, path or sender.
/// </summary>
public sealed record CompanyStatusRow(
    string CompanyId,
    bool IsSandbox,
    bool OutboundPaused,
    bool InboundPaused,
    StatusText Summary,
    string? PauseCode);
