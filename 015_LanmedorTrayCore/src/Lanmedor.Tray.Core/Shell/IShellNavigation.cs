namespace Lanmedor.Tray.Core.Shell;

/// <summary>The one navigation seam (BUILD_SPEC_V2 §6.8): every cross-page hop goes through
/// it — the change-log page's chain arrow is the first — so the host reaction
/// (TrayShellViewModel) can end a wizard the operator is navigating away from (F98: discard
/// the draft, destroy its session) with no command-level wiring.</summary>
public interface IShellNavigation
{
    Task NavigateAsync(PageId id, CancellationToken cancellationToken);
}
