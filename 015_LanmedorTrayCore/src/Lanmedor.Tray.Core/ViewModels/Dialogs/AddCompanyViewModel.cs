namespace Lanmedor.Tray.Core.ViewModels.Dialogs;

/// Where the dialog is in its three steps.
/// </summary>
public enum AddCompanyStep
{
    /// Step 1 — paste the key, choose the expiry default.
    Key,

    /// Step 2 — the read-only "found" panel, operator names kept, remove boxes off (decision 7).
    Found,

    /// Step 3 — the end-customer notice, the consent tick, the final write.
    Confirm,
}

/// How a proposed change ended.
/// </summary>
public enum ChangeOutcomeKind
{
    Applied,
    Refused,
    Cancelled,
    TimedOut,
    Unreachable,
}
