namespace Lanmedor.Tray.Core.Setup;

/// The items the setup checklist tracks.
public enum SetupItem
{
    Folder,
    Company,
    ConnectionCheck,
}

/// Where one setup item stands in the checklist.
public enum SetupItemState
{
    Done,
    Current,
    Pending,
}

/// Where the setup wizard opens: where it was left, at the folder step, or at the connection check.
public enum SetupWizardStart
{
    Resume,
    Folder,
    ConnectionCheck,
}
