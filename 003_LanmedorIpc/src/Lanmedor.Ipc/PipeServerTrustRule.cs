using System.Linq;

namespace Lanmedor.Ipc;

/// <summary>
/// The client's decision function for Lanmedor.Settings#278 (ADR 0010 §3): whether the broker process on
/// the other end of an opened elevated pipe is THIS installation's own service, proven from
/// independent signals that must all agree:
///
/// <list type="number">
/// <item><description>the machine service-control manager's recorded <c>ProcessId</c> matching the
/// pipe server's process id;</description></item>
/// <item><description>the recorded start <c>StartName</c> being LocalSystem (the service runs under the named
/// account, never a client-influenceable one);</description></item>
/// <item><description>the peer process's SID, when readable, being <c>S-1-5-18</c> (the pipe credentials are LocalSystem's);</description></item>
/// <item><description>the binary the service control manager records, and the peer's image path when readable,
/// resolving under the installation's own binary directory as the service exe.</description></item>
/// </list>
///
/// Tamper-evidence on SCM WRITE rights is NOT claimed — and deliberately so (NFR-328-15). Even when
/// the DACL bits are present their holder cannot be named: BUILTIN\Administrators always holds
/// SERVICE_CHANGE_CONFIG on <b>an elevated</b> token, and "elevated" cannot be distinguished from
/// "elevated by UAC for a second user on this interactive station" (ADR 0010 ¶634,639). Integrity
/// level is what elevation actually bought and is the named component — but an elevated MEDIUM
/// token carries SYSTEM\Medium|Administrators|Administrators and Medium, so the principal holding
/// it cannot be named from the IL pin either; the ground the claim rests on is LocalSystem's
/// pipe identity proven by the credential above.
///
/// Every reader of that identity shares this ONE evaluation, so a pipe is never refused one way by
/// one consumer and trusted by another. A non-match is not a trust the caller can bypass, it is the
/// fail-closed refusal: the caller gets a typed <see cref="PipeServerVerdict.RefusalCode"/> and no
/// elevated payload at all.
///
/// Deliberate scope line: this rule pins the service BINARY only (path, running process) — not the
/// publisher's certificate. Binding a specific code-signing subject is release ops work,
/// intentionally deferred.
/// </summary>
public static class PipeServerTrustRule
{
    /// <summary>The SID a LocalSystem service process runs as — the only pipe
    /// creator the production peer principal can withstand (ADR 0010 ledger).</summary>
    public const string LocalSystemSid = "S-1-5-18";

    /// <summary>
    /// Evaluates the rule. <paramref name="installRoot"/> is the broker's own anchor
    /// read from the bundled install descriptor under the realpath this host loaded itself from
    /// (Lanmedor.Settings#278 acceptance point 5).
    /// </summary>
    public static PipeServerVerdict Evaluate(PipeServerFacts facts, string installRoot, string serviceExeName)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentException.ThrowIfNullOrWhiteSpace(installRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceExeName);

        bool trusted =
            facts.ServerProcessId != 0 &&
            facts.ServerProcessId == facts.ServiceProcessId &&
            IsLocalSystemAccount(facts.ServiceAccount) &&
            IsInstalledServiceExe(Unquote(facts.ServiceBinaryPath), installRoot, serviceExeName)
            // The peer-PROCESS identity signal (ADR 0010 + nonce-binding §3,642). A readable peer SID must be LocalSystem —
            // the only thing a client-influenceable process can NOT own. Without this a user's
            // own user-mode program can own a service registration pointing at the resident
            // signed binary, satisfy every other conjunct, and receive the offer digest and the
            // elevated IPC_NONCE. 'Withstands' is deliberately an IDENTITY claim, not an
            // armoring one — see ADR 0010 pipe-identity ledger for the IL-blind defer.
            && (facts.ProcessUserSid is null
                || string.Equals(facts.ProcessUserSid, LocalSystemSid, StringComparison.Ordinal))
            // The executable behind the peer PID must be THE INSTALLED service exe. ProcessImagePath
            // is null when the image path could not be read, so the check only runs when the facts
            // actually named a path: the physical observation is that that path IS this process,
            // stronger than any SCM-name string.
            && (facts.ProcessImagePath is null
                || IsInstalledServiceExe(facts.ProcessImagePath, installRoot, serviceExeName));

        return trusted ? PipeServerVerdict.Trust : PipeServerVerdict.Untrusted;
    }

    /// <summary>
    /// The account strings the SCM has recorded for a LocalSystem service. A service installed with
    /// <c>LocalSystem</c> records exactly this; the other spellings are defensive because the exact
    /// text of the name has drifted across Windows versions.
    /// </summary>
    public static bool IsLocalSystemAccount(string? account) =>
        string.Equals(account, "LocalSystem", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(account, @".\LocalSystem", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(account, @"NT AUTHORITY\SYSTEM", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Strips SCM quoting from the recorded start command line so quoted installer paths with spaces
    /// still qualify. Anything not introduced by a quote is returned trimmed; an unbalanced or empty
    /// quote yields null.
    /// </summary>
    public static string? Unquote(string? commandLine)
    {
        if (commandLine is null)
        {
            return null;
        }
        string trimmed = commandLine.Trim();
        if (!trimmed.StartsWith('"'))
        {
            return trimmed;
        }
        int close = trimmed.IndexOf('"', 1);
        return close > 1 ? trimmed[1..close] : null;
    }

    /// <summary>
    /// Whether <paramref name="path"/> is strictly beneath <paramref name="installRoot"/> and names
    /// <paramref name="serviceExeName"/> as the binary itself.
    /// </summary>
    public static bool IsInstalledServiceExe(string? path, string installRoot, string serviceExeName)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Containment is computed against the canonical `\` and anchored on a DRIVE ROOT, not merely
        // non-empty: `/` is folded into `\`, then the root must carry an
        // absolute `X:\` prefix — the real drive shape the SCM yields.
        string normalisedRoot = installRoot.Replace('/', '\\').TrimEnd('\\') + '\\';
        string normalisedPath = path.Replace('/', '\\');
        if (!IsAbsoluteWindowsPath(normalisedRoot) ||
            !normalisedPath.StartsWith(normalisedRoot, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Every segment below the root must be non-empty and not a dot-component, and the last one
        // must be the service exe itself.
        string[] segments = normalisedPath[normalisedRoot.Length..].Split('\\');
        return segments.All(s => s.Length > 0 && s != "." && s != "..")
            && string.Equals(segments[^1], serviceExeName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether <paramref name="path"/> is an absolute Windows path at all: a drive-rooted
    /// <c>X:\</c> prefix. A device/UNC path (<c>\\</c> or <c>//</c>) never carries it, so a
    /// root that fails this check can contain nothing the conjuncts above would trust. The
    /// <c>\</c> vs. <c>/</c> separator has already been canonicalised by the caller, and a POSIX-shaped
    /// <c>/root/svc.exe</c> has no drive prefix and is refused here.
    /// </summary>
    private static bool IsAbsoluteWindowsPath(string path) =>
        path.Length >= 3 &&
        char.IsAsciiLetter(path[0]) &&
        path[1] == ':' &&
        path[2] == '\\';
}
