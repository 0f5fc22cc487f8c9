using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Settings;
using Lanmedor.Tray.Core.Wizard;

namespace Lanmedor.Tray.Core.Services;

/// <summary>One IPC verb set, as an async handle (BUILD_SPEC_V2 §6.8 buttons) — each verb is a
/// complete round trip on its own, longer than the pipe's five-second read timeout allows.</summary>
public interface IServiceSession : ISettingsChangeClient, ICompanyKeyProbe, IAsyncDisposable
{
    Task<GetStateResult> GetStateAsync(CancellationToken cancellationToken);
    Task<ResetBreakerResult> ResetBreakerAsync(ResetBreakerRequest request, CancellationToken cancellationToken);
    Task<GetChangeLogPageResult> GetChangeLogPageAsync(GetChangeLogPageRequest request, CancellationToken cancellationToken);

    /// Discovery — a detail-view action, never folder selection. Same contract shape as the verbs
    /// above, so adding it cost neither V4 nor the two hand-written implementations a member (§22 #10).
    Task<DiscoverBranchesResult> DiscoverBranchesAsync(DiscoverBranchesRequest request, CancellationToken cancellationToken);

    /// The wizard's Connection check step (BUILD_SPEC.md §13.5) — the same debug-only verb the
    /// tray's own Support dialog exposes. The value comes back as
    /// <see cref="RunConnectionCheckResult"/>'s named outcome flags, never read.
    /// Same contract shape as those verbs, so adding it cost neither V4 nor the two hand-written
    /// implementations a member.
    /// </summary>
    Task<RunConnectionCheckResult> RunConnectionCheckAsync(RunConnectionCheckRequest request, CancellationToken cancellationToken);
}

/// Opens <see cref="IServiceSession"/> handles — the same factory seam as watch/state one layer
/// over (DECISIONS.md D54: clipboard and IPC seams permitted; §10 says exercise the path).
public interface IServiceSessionFactory
{
    IServiceSession Open();
}

/// Starts a process detached from this one — the clipboard crutch's restart happens while the tray's
/// own mutex is still held, so the new process cannot inherit it.
/// </summary>
public interface ITrayProcessStarter
{
    void Start(string exePath, IReadOnlyList<string> arguments);
}
