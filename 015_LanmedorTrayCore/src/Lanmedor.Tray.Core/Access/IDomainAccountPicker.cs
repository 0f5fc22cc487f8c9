namespace Lanmedor.Tray.Core.Access;

/// The picker seam. Colour thirteen forked the subject switch into a typed box and a picker button that
/// opened the OS dialog and silently threw its answer away. The addendum's unification point is where
/// that answer becomes an accepted suggestion — held here, so the wizard and the Access tab express it as
/// the one call each, and a test can stand in for the part no test may show.
public interface IDomainAccountPicker
{
    /// Whether the OS dialog is behind this seam at all. A headless process has no desktop to render it
    /// over; the control is fully present and quietly unavailable, per the colour-three precedent.
    bool IsAvailable { get; }

    /// Shows the OS picker. Empty on user/group disabled, cancel, an unresolvable pick, or any failure.
    IReadOnlyList<PickedAccount> Pick(bool multiSelect, bool groupsOnly);
}
