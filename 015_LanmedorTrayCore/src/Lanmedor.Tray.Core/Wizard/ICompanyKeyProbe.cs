using Lanmedor.Contracts;

namespace Lanmedor.Tray.Core.Wizard;

/// A single screen's kind in a flow (BUILD_SPEC_V2 §14.3, §14.5).
/// </summary>
public enum WizardScreenKind
{
    /// One-select from a fixed option set — the per-module deals (§12.5), the write
    /// grant (§12.6), the role (§13.8, §13.9).
    Choice,

    /// The recipient's own account names as checkboxes + an "Other" free-text fallback
    /// (BUILD_SPEC_V2 §13.8, §13.9 — supersedes the older decision where integration/linking mode alone
    /// decided per-module accounts vs raw text).
    Accounts,

    /// A single free-text value — the routing name (§12.3).
    Text,

    /// A plain informational note (e.g. the photo session above module 2, or an expiry's "this then
    /// occurs on its own" note (BUILD_SPEC_V2 §13.8)) — Advance only, no value.
    Info,

    /// The installing-readers "I have installed them" tick only (BUILD_SPEC_V2 §13.8) — gates Advance
    /// with no value of its own, rendered above the reinstall warning (§14.4).
    Tick,

    /// The consolidated review (BUILD_SPEC_V2 §6.6, §13.8) — one summary per draft module, the
    /// copyable warnings at the foot, the access buttons on their right.
    Summary,

    /// The wizard's own outcome page (BUILD_SPEC_V2 §13.8, §13.9): how many connections turned
    /// out working, are marked not working, or were not checked (plus what the service corrected when
    /// the apply landed clean) — one ticked item per workability bullet, not a wall of text.
    Result,
}

/// Where the wizard is in its life (BUILD_SPEC_V2 §13.8) — the five screens, then the same
/// confirm/refuse/cancel outcomes the unlock flow showed.
/// </summary>
public enum WizardStep
{
    /// The first page: a key box and nothing else (BUILD_SPEC_V2 §13.8, §13.9) — the recipient's own
    /// account names are picked per module later (the consolidated review), not here.
    EnterKey,

    /// The module deals — one entry per module the key's role allows (§13.8).
    Modules,

    /// Routing names, one per draft module (§13.8), only when there is routing to ask — evidence
    /// of the role's integration, an authorised shared read, or a manager's exports database
    /// file (BUILD_SPEC_V2 §13.8) — the schema
    /// create-on-first-open is discovered nowhere and never offers routing.
    Routing,

    /// One screen per draft module with an expiry offer (BUILD_SPEC_V2 §13.8) — the key's own hard
    /// expiry, free when the service validated it, paid otherwise; never for a whole-company module
    /// (decision 4, modules 3/4).
    Expiry,

    /// One screen per draft module that asks one (BUILD_SPEC_V2 §13.8, §13.9) — module 1 (non-
    /// authorised) and module 2's own question (whose copy tracks the module's first deal — reading vs
    /// building); the database-file mode is whole-company, so the modules' screens do not ask (§13.9).
    Mode,

    /// The service is being asked for a proposal — the middle screen, nothing clickable.
    Reviewing,

    /// The review screen, waiting for the operator.
    AwaitingConfirmation,

    /// Applied — the one-second window countdown runs here.
    Confirmed,

    /// The service said no — the verdict is the whole message.
    Refused,

    /// Cancel, Back to the modules screen, Escape — the connection turns out not working.
    Cancelled,
}
