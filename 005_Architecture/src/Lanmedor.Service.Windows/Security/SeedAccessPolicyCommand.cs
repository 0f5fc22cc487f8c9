using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core;
using Lanmedor.Engine;
using Lanmedor.Settings;

namespace Lanmedor.Service.Windows.Security;

public static partial class SeedAccessPolicyCommand
{
    public const string Verb = "--seed-access-policy";

    public const int ExitDone = 0;
    public const int ExitFailed = 4;
    /// <summary>
    /// 64 follows the common convention for a usage-error exit code.
    /// </summary>
    public const int ExitUsage = 64;

    private const string Prefix = "rp-seed-access-policy: ";

    /// <summary>
    /// Switches of the create form. <see cref="CreateGroupSwitch"/> selects it,
    /// <see cref="AddMemberSwitch"/> names the member's SID, and
    /// <see cref="LanguageSwitch"/> carries the language as a two-letter code
    /// (sk or en).
    /// </summary>
    public const string CreateGroupSwitch = "--create-rp-admin-group";

    public const string AddMemberSwitch = "--add-member";

    public const string LanguageSwitch = "--group-language";

    /// <summary>
    /// These are Everyone, Authenticated Users, Users and Interactive. Naming one of them as the
    /// admin group would put every user in it.
    /// </summary>
    private static readonly string[] BroadGroups =
    [
        "S-1-1-0", "S-1-5-11", "S-1-5-32-545", "S-1-5-4",
    ];

    /// <summary>
    /// True when the first argument of the command line is the seed verb.
    /// </summary>
    public static bool IsInvocation(IReadOnlyList<string> args) => args is [var verb, ..] && string.Equals(verb, Verb, System.StringComparison.Ordinal);

    /// <summary>
    /// The exact bytes of the <c>access.json</c> this command will write: the
    /// serialized setting naming the given group.
    /// </summary>
    /// <remarks>
    /// Null when the SID is empty, is one of the groups every user is in, or
    /// when the serialized document does not parse back as a valid policy.
    /// </remarks>
    public static byte[]? Document(string adminGroupSid)
    {
        // Only this short list is refused here; Parse below may reject more.
        if (string.IsNullOrWhiteSpace(adminGroupSid)
            || ((System.ReadOnlySpan<string>)BroadGroups).Contains(adminGroupSid, System.StringComparer.Ordinal))
        {
            return null;
        }

        var bytes = AccessJson.Serialize(new RpAccessV1 { AdminGroupSid = adminGroupSid });
        // Round-tripping through Parse means the bytes written are ones the store's own parser
        // accepts.
        return AccessPolicyStore.Parse(bytes).IsInvalid ? null : bytes;
    }

    /// <summary>
    /// Parses the installer's create form:
    /// <c>--seed-access-policy --create-rp-admin-group --add-member &lt;SID&gt; --group-language sk|en</c>,
    /// in that order, each exactly once.
    /// </summary>
    /// <returns>
    /// The member's SID and whether the language is Slovak, or null
    /// when <paramref name="args" /> is not a well-formed create form.
    /// </returns>
    public static (string MemberSid, bool CommentSlovak)? ParseCreateForm(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // The form needs exactly six arguments in fixed positions. The language is case-sensitive,
        // so "SK" is refused.
        if (args.Count != 6
            || !string.Equals(args[0], Verb, System.StringComparison.Ordinal)
            || !string.Equals(args[1], CreateGroupSwitch, System.StringComparison.Ordinal)
            || !string.Equals(args[2], AddMemberSwitch, System.StringComparison.Ordinal)
            || !string.Equals(args[4], LanguageSwitch, System.StringComparison.Ordinal)
            || args[5] is not ("sk" or "en"))
        {
            return null;
        }

        // Example: S-1-5-21-1-2-3-1001 passes IsUserSid, which needs exactly four sub-authorities
        // after the prefix; \z rejects a trailing newline. S-1-5-32-544 is neither a user SID nor
        // a service account, so it is refused.
        var member = args[3];

        // A built-in service account, or a local or domain user that is not
        // one of the broad groups.
        if (!IsServiceAccount(member) && (!IsUserSid(member) || AccessPolicyStore.IsBroadSid(member)))
        {
            return null;
        }

        return (member, args[5] == "sk");
    }

    /// <summary>
    /// True when <paramref name="sid" /> has the shape of a local, domain or
    /// Azure AD account SID.
    /// </summary>
    public static bool IsUserSid(string sid) => Regex.IsMatch(sid, @"^S-1-(5-21|12-1)(-[0-9]{1,10}){4}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// True for the three built-in service accounts (LocalSystem,
    /// LocalService and NetworkService).
    /// </summary>
    public static bool IsServiceAccount(string sid) => sid is "S-1-5-18" or "S-1-5-19" or "S-1-5-20";

    public static async Task<int> RunAsync(
        IReadOnlyList<string> args,
        DataRootLayout layout,
        IRpFileSystem fileSystem,
        TextWriter output,
        CancellationToken cancellationToken,
        ILocalAccounts? accounts = null)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(output);

        // The create form has its own handler; without an account lookup it
        // falls back to none.
        if (args is [_, { } switchName, ..] && string.Equals(switchName, CreateGroupSwitch, System.StringComparison.Ordinal))
        {
            // With no account service given, NoLocalAccounts.Instance is used.
            return await RunCreateFormAsync(args, layout, fileSystem, output, accounts ?? NoLocalAccounts.Instance, cancellationToken).ConfigureAwait(false);
        }

        // The plain form takes exactly two arguments; any other count is a usage error.
        var document = args.Count == 2 ? Document(args[1]) : null;
        if (document is null)
        {
            await output.WriteLineAsync(Prefix + "seed_usage: expected "
                                        + "--seed-access-policy <SID of the RP admin group> "
                                        + "(a group SID, not one every user is in); nothing was written").ConfigureAwait(false);
            return ExitUsage;
        }

        var path = System.IO.Path.Join(layout.ConfigDirectory, "access.json");

        try
        {
            // The folder is created first so the reparse check always looks at an existing folder.
            // A reparse point there stops the write.
            fileSystem.CreateDirectory(layout.ConfigDirectory);
            if (fileSystem.IsReparsePoint(layout.ConfigDirectory))
            {
                await output.WriteLineAsync(Prefix + "seed_failed: the config folder is a reparse point; nothing was written").ConfigureAwait(false);
                return ExitFailed;
            }

            // An existing access.json is never replaced and counts as done, so running the command
            // twice leaves the first policy in place.
            if (fileSystem.FileExists(path))
            {
                await output.WriteLineAsync(Prefix + "seed_kept: access.json already exists and was not changed").ConfigureAwait(false);
                return ExitDone;
            }

            // access.json is only ever created by the move from the temporary file, never written
            // in place.
            var tempPath = path + ".tmp";
            await fileSystem.WriteDurableAsync(tempPath, document, cancellationToken).ConfigureAwait(false);
            fileSystem.Move(tempPath, path, overwrite: false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only the exception's type name is printed, not its message.
            await output.WriteLineAsync(Prefix + "seed_failed: " + exception.GetType().Name + "; access.json was not written").ConfigureAwait(false);
            return ExitFailed;
        }

        // Say only that the write happened; the SID is not echoed.
        await WriteMarkerAsync(layout, fileSystem, cancellationToken).ConfigureAwait(false);
        // This is printed after the marker attempt, whatever its result.
        await output.WriteLineAsync(Prefix + "seed_written: access.json names the RP admin group").ConfigureAwait(false);
        return ExitDone;
    }

    private static async Task WriteMarkerAsync(DataRootLayout layout, IRpFileSystem fileSystem, CancellationToken cancellationToken)
    {
        // The marker only records that RP itself wrote access.json; failing
        // to write it is ignored.
        try
        {
            // The marker is written only after access.json was created by this run.
            await fileSystem.WriteDurableAsync(System.IO.Path.Join(layout.ConfigDirectory, "access.seeded"), "seeded\n"u8.ToArray(), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
