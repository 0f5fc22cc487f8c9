/*
 * Two immutable records with value equality hold step and branch-group data.
 */
namespace Lanmedor.FileContract;

/// <summary>
/// Record equality compares Arguments with the list's own Equals, usually by reference.
/// </summary>
public sealed record ErpAclStep(string Kind, IReadOnlyList<string> Arguments);

public sealed record ErpAclBranchGroup(string Module, string Dic, string Group);
