/*
 * Builds the connection-check report for every configured company or for one named company. When
 * the runtime has settings but no fresh self-check result or worker set, most rows are Skipped
 * with one shared reason code; only rows whose failure is known from settings alone report Failed.
 * Otherwise the rows come from four sources: the rerun self-check's failed set, a live key probe
 * for each company, the clock worker's last skew measurement, and the stored routing. Rows are
 * appended in a fixed order: service state, server reachability, key rows, folders, clock skew,
 * then routing rows. Key probes for all companies run concurrently, and each successful probe's
 * identity feeds that company's routing row.
 */
using System.Globalization;
using System.Text.Json;

using Lanmedor.Contracts;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core;
using Lanmedor.Core.Routing;
using Lanmedor.Ipc;
using Lanmedor.Settings;

namespace Lanmedor.Engine;

/// <summary>
/// The connection-check self-test (RFC-E16 §190-209). This IS a check of the real connection (no
/// synthetic network call wearing its name and no harness frame in RP vocabulary — RFC-E16 §223):
/// it re-reads the KeySanity / ServerReachability / ClockSkew / FolderProbe observations, probes each
/// company key exactly as the tray's key-test does (<c>IEngineIpcHandlers.ProbeKeyAsync</c>), reports
/// the configured routing, and reports the engine state. Request-only; the diagnostics file grows no
/// new PII — everything returned to a browser is generic codes, the company id, and the server host.
/// </summary>
internal sealed class ConnectionCheck
{
    private readonly ResidentAgentRuntime _runtime;
    /// <summary>
    /// Used only for ProbeKeyAsync, so a key is tested here by the same path as the tray's
    /// key-test.
    /// </summary>
    private readonly EngineIpcHandlers _keyTester;

    public ConnectionCheck(ResidentAgentRuntime runtime, EngineIpcHandlers keyTester)
    {
        _runtime = runtime;
        _keyTester = keyTester;
    }

    public async Task<RunConnectionCheckResult> RunAsync(
        string? companyId,
        CancellationToken cancellationToken)
    {
        // With no current settings there is nothing to report on, so the request is refused
        // outright instead of returning an all-skipped list.
        RpSettingsV1? settings = _runtime.Settings?.Current;
        if (settings is null)
        {
            throw new InvalidOperationException("service_not_ready");
        }

        // A null id selects all companies. A given id must match exactly (ordinal), or the call
        // throws company_unknown rather than returning an empty report for a mistyped id.
        IReadOnlyList<CompanySettingsV1> companies = companyId is null
            ? settings.Companies
            : [settings.Companies.FirstOrDefault(c => string.Equals(c.CompanyId, companyId, StringComparison.Ordinal))
                ?? throw new InvalidOperationException("company_unknown")];

        return await RunAsync(settings, companies, cancellationToken).ConfigureAwait(false);
    }

    private async Task<RunConnectionCheckResult> RunAsync(
        RpSettingsV1 settings, IReadOnlyList<CompanySettingsV1> companies, CancellationToken cancellationToken)
    {
        // Null when BaseUrl is missing or not an absolute URI with a host. The host is the only
        // server detail ever put in a row.
        string? host = ServerHost(settings.Server.BaseUrl);
        // The service row is always first. A degraded reason code makes it Failed, but the
        // remaining rows are still produced.
        List<ConnectionCheckItem> items =
        [
            _runtime.DegradedReasonCode is { } degraded
                ? Row("service_running", ConnectionCheckStatus.Failed, reasonCode: degraded)
                : Row("service_running", ConnectionCheckStatus.Ok),
        ];

        // The self-check is rerun on each request. A null result or an absent worker set sends the
        // report down the all-skipped path below.
        HealthSelfCheckV1? selfCheck = await _runtime.RerunSelfCheckAsync(cancellationToken).ConfigureAwait(false);
        WorkerSet? workers = _runtime.Workers;
        if (selfCheck is null || workers is null)
        {
            // Precedence for the shared reason: a missing root beats an invalid URL, which beats
            // not-ready. For example, with a root set and a BaseUrl of "server", why is
            // server_url_invalid and the server row is Failed.
            string why = settings.Root is null ? "root_not_configured"
                : host is null ? "server_url_invalid"
                : "service_not_ready";
            items.Add(host is null
                ? Row("server_reachable", ConnectionCheckStatus.Failed, reasonCode: "server_url_invalid")
                : Row("server_reachable", ConnectionCheckStatus.Skipped, reasonCode: why, detail: host));
            items.AddRange(PerCompany(companies, "key_valid",
                c => Row("key_valid", ConnectionCheckStatus.Skipped, reasonCode: why, companyId: c.CompanyId)));
            items.Add(settings.Root is null
                ? Row("folders_ready", ConnectionCheckStatus.Failed, reasonCode: "root_not_configured")
                : Row("folders_ready", ConnectionCheckStatus.Skipped, reasonCode: why));
            items.Add(Row("clock_skew", ConnectionCheckStatus.Skipped, reasonCode: why));
            // No probe ran, so the identity is null. A company with PU/JU branches and no active
            // route therefore reports Failed routing_not_set, never participant_none.
            items.AddRange(PerCompany(companies, "routing_set", c => Routing(settings, c, null)));
            return new RunConnectionCheckResult(items);
        }

        HashSet<SelfCheckFailure> failed = [.. selfCheck.FailedChecks];

        items.Add(failed.Contains(SelfCheckFailure.ServerUnreachable)
            ? Row("server_reachable", ConnectionCheckStatus.Failed,
                reasonCode: WireName(SelfCheckFailure.ServerUnreachable), detail: host)
            : Row("server_reachable", ConnectionCheckStatus.Ok, detail: host));

        (ConnectionCheckItem Row, KeyIdentityInfo? Identity)[] keys = await Task.WhenAll(companies
            .Select(c => KeyRowAsync(workers, c, cancellationToken))).ConfigureAwait(false);
        // Task.WhenAll keeps the input order, so the key rows follow settings order. With no
        // companies a single company_none row stands in.
        items.AddRange(companies.Count == 0 ? [NoCompany("key_valid")] : keys.Select(k => k.Row));

        items.Add(Folders(failed));

        // Rounded to whole seconds away from zero: 2.5 s gives "3" and -2.5 s gives "-3".
        TimeSpan? skew = workers.Clock.LastSkew;
        string? detail = skew is { } measured
            ? ((long)Math.Round(measured.TotalSeconds, MidpointRounding.AwayFromZero))
                .ToString(CultureInfo.InvariantCulture)
            : null;
        // A flagged skew is only a Warning. Without a flag, a measured skew is Ok and a missing
        // measurement is Skipped.
        items.Add(failed.Contains(SelfCheckFailure.ClockSkew)
            ? Row("clock_skew", ConnectionCheckStatus.Warning, reasonCode: WireName(SelfCheckFailure.ClockSkew), detail: detail)
            : skew is null
                ? Row("clock_skew", ConnectionCheckStatus.Skipped, reasonCode: "clock_unmeasured")
                : Row("clock_skew", ConnectionCheckStatus.Ok, detail: detail));

        // Failed probes carry a null identity, so those companies' routing rows take the same
        // null-identity branch as the not-ready path.
        Dictionary<string, KeyIdentityInfo?> identities = keys
            .ToDictionary(k => k.Row.CompanyId ?? string.Empty, k => k.Identity, StringComparer.Ordinal);
        items.AddRange(PerCompany(
            companies,
            "routing_set",
            c => Routing(settings, c, identities.GetValueOrDefault(c.CompanyId))));
        return new RunConnectionCheckResult(items);
    }

    /// <summary>
    /// The first failure in this fixed order decides the reason. If both RootUnreachable and
    /// AclInsufficient are set, the row reports RootUnreachable's wire name. Failures not in the
    /// list leave the row Ok.
    /// </summary>
    private static ConnectionCheckItem Folders(HashSet<SelfCheckFailure> failed)
    {
        foreach (SelfCheckFailure failure in new[]
        {
            SelfCheckFailure.RootNotWritable, SelfCheckFailure.RootUnreachable,
            SelfCheckFailure.RootMappedDrive, SelfCheckFailure.ReparsePointRefused,
            SelfCheckFailure.AclInsufficient, SelfCheckFailure.RootOwnedElsewhere,
        })
        {
            if (failed.Contains(failure))
            {
                return Row("folders_ready", ConnectionCheckStatus.Failed, reasonCode: WireName(failure));
            }
        }

        return Row("folders_ready", ConnectionCheckStatus.Ok);
    }

    private async Task<(ConnectionCheckItem Row, KeyIdentityInfo? Identity)> KeyRowAsync(
        WorkerSet workers, CompanySettingsV1 company, CancellationToken cancellationToken)
    {
        // Suspension is checked before key presence, so a suspended binding reports
        // key_origin_mismatch even if it holds a key, and no probe is sent.
        KeyBinding binding = await _runtime.WorkerSecrets.GetBindingAsync(company.CompanyId, cancellationToken)
            .ConfigureAwait(false);
        if (binding.IsSuspended)
        {
            return (Row("key_valid", ConnectionCheckStatus.Failed,
                reasonCode: "key_origin_mismatch", companyId: company.CompanyId), null);
        }

        SecretString? key = binding.Key;
        if (key is null)
        {
            return (Row("key_valid", ConnectionCheckStatus.Failed,
                reasonCode: "key_missing", companyId: company.CompanyId), null);
        }

        // A refusal's code is passed through unchanged as the row's reason code, and no identity
        // is returned.
        TestCompanyKeyResult result = await _keyTester
            .ProbeKeyAsync(company.CompanyId, key, company.Mode, cancellationToken).ConfigureAwait(false);
        if (!result.Ok)
        {
            return (Row("key_valid", ConnectionCheckStatus.Failed,
                reasonCode: result.RefusalCode, companyId: company.CompanyId), null);
        }

        // The date comes from the validated key, else the session value, else the config expiry.
        DateTimeOffset? expiry = result.Identity?.ExpiresAtUtc ?? workers.KeyExpiry.LastKnownExpiry(company.CompanyId)
            ?? company.KeyExpiresAt;
        // The expiry is formatted in UTC, so a local-offset date can shift by a day. With no
        // expiry from any source the detail is null. Only the first lane warning becomes the
        // reason code.
        string? date = expiry?.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // "Valid but degraded" is a Warning row, never Ok.
        return result.LaneWarnings is { Count: >= 1 } warnings
            ? (Row("key_valid", ConnectionCheckStatus.Warning, reasonCode: warnings[0],
                companyId: company.CompanyId, detail: date), result.Identity)
            : (Row("key_valid", ConnectionCheckStatus.Ok, companyId: company.CompanyId, detail: date), result.Identity);
    }

    /// <summary>
    /// Produces one routing row per company. Only PU and JU branches need routes. Active stored
    /// routes for the company are counted, and the count goes into detail.
    /// </summary>
    private static ConnectionCheckItem Routing(
        RpSettingsV1 settings, CompanySettingsV1 company, KeyIdentityInfo? identity)
    {
        // A company with neither module gets Skipped, regardless of stored routes.
        if (!company.Branches.Any(b => b.Module is ModuleId.PU or ModuleId.JU))
        {
            return Row("routing_set", ConnectionCheckStatus.Skipped,
                reasonCode: "routing_not_applicable", companyId: company.CompanyId);
        }

        // Inactive routes and routes of other companies are ignored, with ordinal id matching.
        int stored = settings.Routing.Count(r => r.Active
            && string.Equals(r.CompanyId, company.CompanyId, StringComparison.Ordinal));
        if (stored > 0)
        {
            return Row("routing_set", ConnectionCheckStatus.Ok, companyId: company.CompanyId,
                detail: stored.ToString(CultureInfo.InvariantCulture));
        }

        // With no route, the row is a Warning only when an identity is known and
        // ParticipantDefault.Choose finds nothing for its participant ids, using Dic or else the
        // company id. Every other case is Failed routing_not_set with detail "0".
        return identity is null || ParticipantDefault.Choose(identity.ParticipantIds, identity.Dic ?? company.CompanyId) is not null
            ? Row("routing_set", ConnectionCheckStatus.Failed, reasonCode: "routing_not_set",
                companyId: company.CompanyId, detail: "0")
            : Row("routing_set", ConnectionCheckStatus.Warning, reasonCode: "participant_none",
                companyId: company.CompanyId, detail: "0");
    }

    /// <summary>
    /// One company_none row for an empty list; otherwise one row per company in settings order.
    /// </summary>
    private static IEnumerable<ConnectionCheckItem> PerCompany(
        IReadOnlyList<CompanySettingsV1> companies, string code, Func<CompanySettingsV1, ConnectionCheckItem> row)
        => companies.Count == 0 ? [NoCompany(code)] : companies.Select(row);

    private static ConnectionCheckItem NoCompany(string code)
        => Row(code, ConnectionCheckStatus.Skipped, reasonCode: "company_none");

    /// <summary>
    /// The constructor takes companyId before reasonCode, the reverse of this parameter list; call
    /// sites pass named arguments, so the swap stays inside this helper.
    /// </summary>
    private static ConnectionCheckItem Row(
        string code,
        ConnectionCheckStatus status,
        string? reasonCode = null,
        string? companyId = null,
        string? detail = null) => new(code, status, companyId, reasonCode, detail);

    /// <summary>The server host; null for a missing or malformed URL.</summary>
    private static string? ServerHost(string? baseUrl)
        => baseUrl is not null && Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? uri) && !string.IsNullOrEmpty(uri.Host)
            ? uri.Host
            : null;

    /// <summary>The RFC-E16 §144 lower_snake wire name of a self-check failure (its contract serialization).</summary>
    internal static string WireName(SelfCheckFailure failure)
        => JsonSerializer.SerializeToElement(failure, ContractJsonContext.Default.SelfCheckFailure).GetString()
            ?? throw new InvalidOperationException("ipc_internal_error");
}
