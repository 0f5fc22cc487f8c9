namespace Lanmedor.Tray.Core.Setup;

/// Where the setup wizard's "finished" flag lives (BUILD_SPEC_V2 §13, DECISIONS.md D74): a soft,
/// advisory flag — standard.md is explicit that user data and settings are never permanent/system
/// storage — kept beside the read model's other machine-level state in the tray's private Roaming folder
/// (the same <c>%APPDATA%\Roaming\RP\Tray</c> the crash log uses). No database — one JSON file, the
/// Pipelines convention.
/// </summary>
public interface IFirstRunStore
{
    /// Missing or unreadable → all-<c>false</c> flags (the wizard runs).
    Task<FirstRunFlags> LoadAsync(CancellationToken cancellationToken);

    Task SaveAsync(FirstRunFlags flags, CancellationToken cancellationToken);
}
