using Lanmedor.Contracts.Settings;

namespace Lanmedor.Settings;

/// <summary>
/// What the hook reads. <c>Document</c> carries the parsed policy; <c>WarningCode</c> is
/// null when the policy is absent and set when it is invalid.
/// </summary>
public sealed record AccessPolicySnapshot(RpAccessV1? Document, string? WarningCode)
{
    public static AccessPolicySnapshot Absent { get; } = new(null, null);

    public static AccessPolicySnapshot Invalid { get; } = new(null, "access_policy_invalid");

    /// <summary>
    /// A document with a warning code still counts as valid. Only a missing document together with
    /// a code is invalid.
    /// </summary>
    public bool IsInvalid => Document is null && WarningCode is not null;
}
