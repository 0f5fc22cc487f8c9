namespace Lanmedor.Settings;

/// <summary>
/// A bound action proposed through <see cref="SettingsChangeService.ProposeAction"/>: its changes
/// form the summary and the hash, and the confirm runs its precheck and then applies it. Both return
/// a refusal code, or <see langword="null"/> when the step passed.
/// </summary>
public interface IProposedAction
{
    ProposalKind Kind { get; }

    IReadOnlyList<ActionChange> Changes { get; }

    /// <summary>Whether the action still applies; runs first at confirm, before any change-log row.</summary>
    Task<string?> PrecheckAsync(CancellationToken cancellationToken);

    Task<string?> ApplyAsync(ChangeActor actor, CancellationToken cancellationToken);
}

/// <summary>What an open proposal will do when confirmed.</summary>
public enum ProposalKind
{
    /// <summary>A change of the settings document.</summary>
    Settings,

    /// <summary>A company's breaker reset.</summary>
    Breaker,

    /// <summary>Promoting the pending root to the served root.</summary>
    PendingRoot,

    /// <summary>A change of the access policy and the RP-managed groups.</summary>
    Access,

    /// <summary>The administrator bootstrap.</summary>
    Bootstrap,

    /// <summary>The folder rights repair of the root.</summary>
    RightsPlan,

    /// <summary>Taking over the root's ownership lease from a stopped installation.</summary>
    LeaseTakeover,

    /// <summary>Turning the tray's machine-wide autostart on or off.</summary>
    MachineAutostart,

    /// <summary>An access change that clears the company assignments.</summary>
    CompaniesCleared,

    /// <summary>The bootstrap's restore of the last good access policy.</summary>
    AdminBootstrapRestoreLastGood,
}

/// <summary>How <see cref="SettingsChangeService.Cancel"/> ended.</summary>
public enum CancelOutcome
{
    /// <summary>The proposal was open and is now ended.</summary>
    Cancelled,

    /// <summary>No proposal with that id is open.</summary>
    NotOpen,

    /// <summary>The proposal is open but was made by someone else; it stays open.</summary>
    NotProposer,
}

/// <summary>How a stored company key stands against the current server origin.</summary>
public enum KeyBindingState
{
    /// <summary>No key is stored.</summary>
    Missing,

    /// <summary>A key is stored without an origin tag; it is not presented.</summary>
    Unbound,

    /// <summary>The key is bound to another server origin; it is not presented.</summary>
    OriginMismatch,

    /// <summary>The key is bound to the current server origin.</summary>
    Bound,
}

/// <summary>Whether a drive letter is a local drive, a network drive, or cannot be told.</summary>
public interface IRootDriveProbe
{
    RootDriveKind Classify(char driveLetter);
}

/// <summary>The kind of drive a drive letter names.</summary>
public enum RootDriveKind
{
    Local,
    Remote,
    Unknown,
}
