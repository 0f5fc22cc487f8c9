using Lanmedor.Core;
using Lanmedor.Engine;

namespace Lanmedor.Service.Windows.Security;

public static partial class SeedAccessPolicyCommand
{
    /// <summary>
    /// The installer's create form: creates the RP admin group (or takes the RP-managed one there
    /// is), adds the installing account to it, and seeds <c>access.json</c> naming that group, as
    /// the plain form does.
    /// </summary>
    private static async Task<int> RunCreateFormAsync(
        IReadOnlyList<string> args,
        DataRootLayout layout,
        IRpFileSystem fileSystem,
        TextWriter output,
        ILocalAccounts accounts,
        CancellationToken cancellationToken)
    {
        // A malformed command line stops here, before any group is created.
        if (ParseCreateForm(args) is not { } form)
        {
            await output.WriteLineAsync(Prefix + "seed_usage: expected "
                                        + $"{Verb} {CreateGroupSwitch} {AddMemberSwitch} <SID of the installing account> {LanguageSwitch} sk|en; "
                                        + "nothing was written").ConfigureAwait(false);
            return ExitUsage;
        }

        string groupSid;
        try
        {
            // The group exists before the member is added. access.json is seeded only after both
            // calls succeed.
            groupSid = accounts.CreateRpManagedGroup(RpManagedGroupPurpose.Administrators, form.CommentSlovak);
            accounts.AddMember(groupSid, form.MemberSid);
        }
        catch (LocalAccountsException exception)
        {
            await output.WriteLineAsync(Prefix + "seed_failed: " + exception.Code + "; access.json was not written").ConfigureAwait(false);
            return ExitFailed;
        }

        // The plain form then applies the same SID checks, reparse-point check and keep-existing
        // rule.
        return await RunAsync([Verb, groupSid], layout, fileSystem, output, cancellationToken).ConfigureAwait(false);
    }
}
