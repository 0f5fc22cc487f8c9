using System.Runtime;
using System.Runtime.Versioning;
using Lanmedor.Settings;

namespace Lanmedor.Ipc;

/// <summary>
/// The fixed argv protocol between the built-in elevation action and the bootstrap helper:
/// <code>Lanmedor.Host.exe --admin-bootstrap add-self|take-over|restore-last-good</code>. The built-
/// in action is the sole producer of this argv — it synthesises it from its own verb, so it is
/// never a metadata target. The helper reports its outcome as a fixed, non-secret exit code.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AdminBootstrapProtocol
{
    /// <summary>The first argv element that selects this path (first-match-wins).</summary>
    public const string Verb = "--admin-bootstrap";

    /// <summary>The proposal was confirmed and applied.</summary>
    public const int ExitDone = 0;

    /// <summary>Caller is not an elevated administrator.</summary>
    public const int ExitNotElevated = 10;

    /// <summary>The service could not be reached.</summary>
    public const int ExitServiceUnreachable = 11;

    /// <summary>Refused.</summary>
    public const int ExitRefused = 12;

    /// <summary>Someone else changed access in the meantime.</summary>
    public const int ExitConflict = 13;

    /// <summary>A malformed invocation.</summary>
    public const int ExitUsage = 64;

    public static string ArgumentOf(AdminBootstrapMode mode) => mode switch
    {
        AdminBootstrapMode.AddSelf => "add-self",
        AdminBootstrapMode.TakeOver => "take-over",
        AdminBootstrapMode.RestoreLastGood => "restore-last-good",
        _ => throw new ArgumentOutOfRangeException(nameof(mode)),
    };

    /// <summary>Whether the launcher hands this argv to the helper at all.</summary>
    public static bool IsInvocation(IReadOnlyList<string> args) =>
        args is { Count: > 0 } && string.Equals(args[0], Verb, StringComparison.Ordinal);

    /// <summary>The requested mode, or <c>null</c> for anything that is not one of the verbs.</summary>
    public static AdminBootstrapMode? ParseMode(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        if (args.Count != 2 || !string.Equals(args[0], Verb, StringComparison.Ordinal))
            return null;
        return args[1] switch
        {
            "add-self" => AdminBootstrapMode.AddSelf,
            "take-over" => AdminBootstrapMode.TakeOver,
            "restore-last-good" => AdminBootstrapMode.RestoreLastGood,
            _ => null,
        };
    }

    /// <summary>
    /// The start-time identity check, <c>null</c> when the caller may proceed. A missing user,
    /// one of the fixed service accounts, or a caller without the enabled Administrators group
    /// is refused here.
    /// </summary>
    public static int? CheckStart(string? userSid, bool administratorsEnabled)
    {
        if (string.IsNullOrWhiteSpace(userSid)
            || ServiceAccountSids.Contains(userSid, StringComparer.Ordinal)
            || !administratorsEnabled)
            return ExitNotElevated;
        return null;
    }

    /// <summary>
    /// The closed handler-kind set a proposal may carry in this mode — an add-self proposal
    /// may not carry <c>companies-cleared</c>, and a last-good proposal carries only its own
    /// restore kind. Empty = not permitted.
    /// </summary>
    public static IReadOnlySet<string> AllowedKinds(AdminBootstrapMode mode) => mode switch
    {
        AdminBootstrapMode.AddSelf => new HashSet<string>(
            ["admin-group-create", "admin-group-set", "admin-member-add"],
            StringComparer.Ordinal),
        AdminBootstrapMode.TakeOver => new HashSet<string>(
            ["admin-group-create", "admin-group-set", "admin-member-add",
                "companies-cleared"],
            StringComparer.Ordinal),
        AdminBootstrapMode.RestoreLastGood => new HashSet<string>(["restore-last-good"],
            StringComparer.Ordinal),
        _ => new HashSet<string>(StringComparer.Ordinal),
    };

    /// <summary>
    /// Both summary shape and kind-set validity after a proposal — anything outside fails closed.
    /// </summary>
    public static bool KindsAllowed(AdminBootstrapMode mode, ProposeAdminBootstrapResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var proposal = result.Proposal;
        if (proposal is null || proposal.Summary.Count == 0
            || result.LineKinds.Count != proposal.Summary.Count)
            return false;
        var allowed = AllowedKinds(mode);
        return result.LineKinds.All(allowed.Contains);
    }

    /// <summary>The exit code for a refusal code.</summary>
    public static int ExitFor(string? refusalCode) =>
        string.Equals(refusalCode, "access_change_conflict", StringComparison.Ordinal) ? ExitConflict
        : string.Equals(refusalCode, "ipc_access_denied", StringComparison.Ordinal) ? ExitNotElevated
        : ExitRefused;

    /// <summary>
    /// The helper body: propose → verify the summary's kinds → confirm. A proposal whose kinds
    /// are not allowed is cancelled instead of confirmed.
    /// </summary>
    public static async Task<int> RunAsync(AdminBootstrapMode mode, bool slovakNames,
        IAdminBootstrapClient client, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(client);
        try
        {
            var proposed = await client.ProposeAsync(new(mode, slovakNames), cancellationToken)
                               .ConfigureAwait(false);
            if (proposed.Proposal is not { } proposal)
                return ExitFor(proposed.RefusalCode);
            if (!KindsAllowed(mode, proposed))
            {
                // A caller-owned draft no one will confirm would only idle out the service's
                // one-in-flight bound — cancel it by proposer identity before refusing.
                await client.CancelAsync(new(proposal.ChangeId), cancellationToken)
                    .ConfigureAwait(false);
                return ExitRefused;
            }
            var confirmed = await client.ConfirmAsync(
                new(proposal.ChangeId, proposal.SummaryHash), cancellationToken).ConfigureAwait(false);
            return confirmed.SettingsVersion is not null ? ExitDone : ExitFor(confirmed.RefusalCode);
        }
        catch (IpcRefusedException ex)
        {
            return ExitFor(ex.Error.Code);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException)
        {
            return ExitServiceUnreachable;
        }
    }

    private static readonly string[] ServiceAccountSids = ["S-1-5-18", "S-1-5-19", "S-1-5-20"];
}
