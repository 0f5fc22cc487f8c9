namespace Lanmedor.Tray.Core.Setup;

/// Resolves a path's universal (UNC) name — the folder picker's hint names the SHARE the user should
/// pick when they typed a mapped-drive path (BUILD_SPEC_V2 §13.6, examples §13.7).
/// Behind a seam for the same reason as <see cref="Access.AccessChecker"/>: the tests build the
/// ViewModel without P/Invoking <c>WNetGetUniversalName</c>, and a null answer (local disk, plain
/// UNC, a resolve failure) is indistinguishable from "nothing to say" — the hint then does not
/// appear, per the spec's quiet failure modes.
/// </summary>
public interface IUniversalNameResolver
{
    /// The UNC name, or null when the answer is the path itself or cannot be resolved.
    string? TryGetUniversalName(string path);
}
