/*
 * Dispatches each incoming request frame. DispatchAsync looks up the message's access rule, then
 * refuses the call if the message is unknown or the caller lacks an identity, a capability or
 * rate-limit room. Where the rule asks for it, an allowed call is recorded before PerformAsync
 * runs the message's service and the packed JSON result goes back as the reply. Allows turns each
 * rule into a capability test. For proposal-bound rules, the open proposal's own company and kind
 * replace what the payload names. PerformAsync also narrows read results to the companies the
 * caller may view.
 */
using System.Text.Json;
using Lanmedor.Settings;

namespace Lanmedor.Ipc;

/// <summary>
/// The dispatch table: every message is looked up in <see cref="IpcAuthorizationRules.Table"/>,
/// its caller checked against the rule (identity, capability, rate limit), an allowed call of an
/// identity-resolving rule audited before it runs, and its payload handed to its handler.
/// </summary>
public sealed partial class IpcConnectionHandler
{
    /// <summary>Refusal code of a rate-limited rule whose window is full.</summary>
    internal const string RateLimitedCode = "rate_limited";

    /// <summary>
    /// Runs the checks in a fixed order: rule lookup, identity, capability, rate limit, audit, then
    /// the handler. Each failing step returns at once, so no later step runs for a refused call.
    /// </summary>
    private async Task DispatchAsync(IpcRequestFrame request, CancellationToken cancellationToken)
    {
        // A message missing from the table gets UnknownMessage and nothing else is evaluated. No
        // refusal is recorded, because there is no rule to record.
        if (!IpcAuthorizationRules.Table.TryGetValue(request.Message, out var rule))
        {
            await SendErrorAsync(request.RequestId, IpcErrorCodes.UnknownMessage,
                "The message is not known.", cancellationToken).ConfigureAwait(false);
            return;
        }

        // The company named by the payload, which may be null. It is read before any check so that
        // refusals and audit entries can carry it. A matching open proposal may replace it below.
        var companyId = PayloadCompanyId(request);
        // Identity is checked before capabilities because later steps use _principal for rate
        // limiting, auditing and ProposeAdminBootstrap's user SID.
        if (IpcAuthorizationRules.NeedsIdentity(rule) && _principal is null)
        {
            await RefuseAsync(request, rule.ToString(), IpcErrorCodes.CallerIdentityUnavailable, companyId, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Capabilities are fetched once and reused both for the rule check and for the per-company
        // filtering inside PerformAsync.
        var capabilities = await CapabilitiesAsync(cancellationToken).ConfigureAwait(false);
        // Only a change id that names an open proposal takes this branch. Otherwise the else
        // branch judges the payload's company with a null kind, and Allows then passes both
        // Proposer and ProposalScope.
        if (rule is IpcAccessRule.Proposer or IpcAccessRule.ProposalScope
            && PayloadString(request, "changeId") is { } changeId
            && _settingsHandler.TryGetOpenProposal(changeId, out var scope, out var kind))
        {
            // An open proposal: its own company scope is the one judged and recorded. A change
            // that is not open falls through to the settings core, which refuses it.
            companyId = scope;
            // The proposal's kind decides the test. For example, a ProposalScope request against
            // an open proposal of a kind that needs an RP admin passes only for IsAdmin. For other
            // kinds, a proposal with a null scope needs ManageInstallation and a company-scoped
            // one needs ManageCompany on that company.
            if (!Allows(rule, capabilities, scope, kind))
            {
                await RefuseAsync(request, rule.ToString(), IpcErrorCodes.AccessDenied, companyId, cancellationToken).ConfigureAwait(false);
                return;
            }
        }
        else if (!Allows(rule, capabilities, companyId, kind: null))
        {
            await RefuseAsync(request, rule.ToString(), IpcErrorCodes.AccessDenied, companyId, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The rate limiter is consulted only after the capability check passes, so a denied call
        // does not use up a slot in the caller's window.
        if (IpcAuthorizationRules.IsRateLimited(rule) && !_access.RateLimiter.TryAcquire(_principal, request.Message))
        {
            await RefuseAsync(request, rule.ToString(), RateLimitedCode, companyId, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The allow is recorded before the handler runs, with the company as it stands after any
        // proposal substitution.
        if (IpcAuthorizationRules.AuditsAllowed(rule))
        {
            try
            {
                await _access.Audit.RecordAllowedAsync(_principal, request.Message, rule, companyId, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // If the audit write fails with an I/O or access error, the handler is not run.
                // Only the message name and the exception type are logged. Other exceptions from
                // the audit store propagate out of DispatchAsync.
                LogAuditFailed(_logger, KnownMessage(request.Message), ex.GetType().Name);
                return;
            }
        }

        // Subscribe passes the same checks but is handled here rather than in PerformAsync, which
        // has no arm for it and would throw InvalidOperationException.
        if (request.Message == IpcMessages.Subscribe)
        {
            await HandleSubscribeAsync(request.RequestId, cancellationToken).ConfigureAwait(false);
            return;
        }

        JsonElement result;
        try
        {
            // Any JsonException raised while unpacking a payload ends up as MalformedRequest. So
            // does a JsonException thrown on purpose inside an arm, such as ResetBreaker without a
            // company id.
            result = await PerformAsync(request, capabilities, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            await SendErrorAsync(request.RequestId, IpcErrorCodes.MalformedRequest,
                "The payload does not match the message.", cancellationToken).ConfigureAwait(false);
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            // The client receives only CodeOf's code and a fixed message. Cancellation and
            // out-of-memory are left out of the filter, so they propagate instead of being turned
            // into a reply.
            var code = CodeOf(ex);
            // When the exception wraps another, the inner one's type and HResult are logged,
            // because the wrapper alone says little about the cause.
            var cause = ex.InnerException ?? ex;
            LogRequestFailed(_logger, KnownMessage(request.Message), ex.GetType().Name, cause.GetType().Name, cause.HResult, code);
            await SendErrorAsync(request.RequestId, code, "The request could not be completed.", cancellationToken).ConfigureAwait(false);
            return;
        }

        // Reached only when every check passed and the handler returned. The result is already a
        // JsonElement, so it is sent with the JsonElement type info.
        await ReplyAsync(request.RequestId, result, IpcJsonContext.Default.JsonElement, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Whether the caller's capabilities pass <paramref name="rule"/>. <paramref name="kind"/> is the
    /// kind of the open proposal a Proposer/ProposalScope request names (null when none is open).
    /// </summary>
    private bool Allows(IpcAccessRule rule, CallerCapabilities capabilities, string? companyId, ProposalKind? kind) => rule switch
    {
        IpcAccessRule.AnyInteractive or IpcAccessRule.AnyInteractiveRateLimited => true,
        IpcAccessRule.Admin or IpcAccessRule.AdminRateLimited => capabilities.ManageInstallation,
        IpcAccessRule.RpAdmin or IpcAccessRule.RpAdminRateLimited => capabilities.IsAdmin,
        IpcAccessRule.CompanyManager or IpcAccessRule.CompanyManagerRateLimited => capabilities.Grants(RpCapability.ManageCompany, companyId),
        IpcAccessRule.ElevatedAdministrator => IpcAuthorizationRules.IsElevatedAdministrator(_principal),
        // The proposer itself is checked by the settings core; an access-kind proposal also needs an RP admin.
        IpcAccessRule.Proposer => kind is not { } k || !IpcAuthorizationRules.ConfirmNeedsRpAdmin(k) || capabilities.IsAdmin,
        IpcAccessRule.ProposalScope => kind switch
        {
            null => true,
            { } k when IpcAuthorizationRules.ConfirmNeedsRpAdmin(k) => capabilities.IsAdmin,
            _ => companyId is null ? capabilities.ManageInstallation : capabilities.Grants(RpCapability.ManageCompany, companyId),
        },
        _ => false,
    };

    /// <summary>
    /// Each arm unpacks the payload into its typed request with the source-generated context and
    /// calls one service. It then packs that service's result into a JsonElement. Arms that change
    /// state also pass the caller from CallerAsync. Read arms filter through viewsCompany when the
    /// caller does not see all companies.
    /// </summary>
    private async Task<JsonElement> PerformAsync(IpcRequestFrame request, CallerCapabilities capabilities, CancellationToken cancellationToken)
    {
        var json = IpcJsonContext.Default;
        // A single closure that all read filters share. A company id passes only if the
        // capabilities grant ViewCompany on it.
        Func<string, bool> viewsCompany = id => capabilities.Grants(RpCapability.ViewCompany, id);
        // For GetState, a caller who cannot see all companies gets a copy with a narrowed company
        // list. For example, if the state lists companies A and B and the caller views only A, the
        // reply lists A. For GetChangeLogPage, a null filter means entries are not narrowed.
        return request.Message switch
        {
            IpcMessages.GetState => IpcJson.Pack(await _state.GetStateAsync(cancellationToken).ConfigureAwait(false) is var state && !capabilities.SeesAllCompanies
                ? state with { Companies = [.. state.Companies.Where(c => viewsCompany(c.CompanyId))] }
                : state, json.GetStateResult),
            IpcMessages.GetSettings => IpcJson.Pack(_settingsHandler.GetSettings(viewsCompany), json.GetSettingsResult),
            IpcMessages.GetChangeLogPage => IpcJson.Pack(await _settingsHandler.GetChangeLogPageAsync(
                Unpack(request, json.GetChangeLogPageRequest),
                capabilities.SeesAllCompanies ? null : entry => ChangeLogScope.IsVisible(entry, viewsCompany),
                cancellationToken).ConfigureAwait(false), json.GetChangeLogPageResult),
            IpcMessages.GetCallerCapabilities => IpcJson.Pack(CapabilitiesResult(capabilities), json.GetCallerCapabilitiesResult),
            IpcMessages.GetAdminContacts => IpcJson.Pack(await _administration.GetAdminContactsAsync(cancellationToken).ConfigureAwait(false), json.GetAdminContactsResult),
            IpcMessages.RunConnectionCheck => IpcJson.Pack(FilterConnectionCheck(await _diagnostics.RunConnectionCheckAsync(
                Unpack(request, json.RunConnectionCheckRequest), cancellationToken).ConfigureAwait(false), viewsCompany), json.RunConnectionCheckResult),
            IpcMessages.ProposeChange => IpcJson.Pack(await _settingsHandler.ProposeChangeAsync(
                Unpack(request, json.ProposeChangeRequest), await CallerAsync(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false), json.ProposeChangeResult),
            IpcMessages.ConfirmChange => IpcJson.Pack(await _settingsHandler.ConfirmChangeAsync(
                Unpack(request, json.ConfirmChangeRequest), await CallerAsync(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false), json.ConfirmChangeResult),
            IpcMessages.CancelChange => IpcJson.Pack(await _settingsHandler.CancelChangeAsync(
                Unpack(request, json.CancelChangeRequest), await CallerAsync(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false), json.CancelChangeResult),
            IpcMessages.SetCompanyKey => IpcJson.Pack(await _settingsHandler.SetCompanyKeyAsync(
                Unpack(request, json.SetCompanyKeyRequest), await CallerAsync(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false), json.SetCompanyKeyResult),
            IpcMessages.ProposeCompanyChange => IpcJson.Pack(await _settingsHandler.ProposeCompanyChangeAsync(
                Unpack(request, json.ProposeCompanyChangeRequest), await CallerAsync(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false), json.ProposeChangeResult),
            IpcMessages.DiscoverBranches => IpcJson.Pack(await _diagnostics.DiscoverBranchesAsync(
                Unpack(request, json.DiscoverBranchesRequest), cancellationToken).ConfigureAwait(false), json.DiscoverBranchesResult),
            IpcMessages.TestCompanyKey => IpcJson.Pack(await _keyTester.TestAsync(
                Unpack(request, json.TestCompanyKeyRequest), cancellationToken).ConfigureAwait(false), json.TestCompanyKeyResult),
            IpcMessages.ResetBreaker => IpcJson.Pack(await _breaker.ResetAsync(
                Unpack(request, json.ResetBreakerRequest).CompanyId ?? throw new JsonException("ResetBreaker names no company."),
                await CallerAsync(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false), json.ResetBreakerResult),
            IpcMessages.PostponeUpdate => IpcJson.Pack(await _update.PostponeAsync(cancellationToken).ConfigureAwait(false), json.PostponeUpdateResult),
            IpcMessages.ProposeApplyPendingRoot => IpcJson.Pack(await _administration.ProposeApplyPendingRootAsync(
                await CallerAsync(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false), json.ProposeChangeResult),
            IpcMessages.CheckFolderRights => IpcJson.Pack(await _administration.CheckFolderRightsAsync(
                Unpack(request, json.CheckFolderRightsRequest), cancellationToken).ConfigureAwait(false), json.CheckFolderRightsResult),
            IpcMessages.GetAccessPolicy => IpcJson.Pack(await _administration.GetAccessPolicyAsync(cancellationToken).ConfigureAwait(false), json.GetAccessPolicyResult),
            IpcMessages.ListLocalAccounts => IpcJson.Pack(await _administration.ListLocalAccountsAsync(cancellationToken).ConfigureAwait(false), json.ListLocalAccountsResult),
            IpcMessages.ProposeAccessChange => IpcJson.Pack(await _administration.ProposeAccessChangeAsync(
                Unpack(request, json.ProposeAccessChangeRequest), await CallerAsync(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false), json.ProposeChangeResult),
            IpcMessages.ProposeFolderRightsFix => IpcJson.Pack(await _administration.ProposeFolderRightsFixAsync(
                Unpack(request, json.ProposeFolderRightsFixRequest), await CallerAsync(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false), json.ProposeChangeResult),
            IpcMessages.ProposeLeaseTakeover => IpcJson.Pack(await _administration.ProposeLeaseTakeoverAsync(
                Unpack(request, json.ProposeLeaseTakeoverRequest), await CallerAsync(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false), json.ProposeChangeResult),
            IpcMessages.ProposeMachineAutostart => IpcJson.Pack(await _administration.ProposeMachineAutostartAsync(
                Unpack(request, json.ProposeMachineAutostartRequest), await CallerAsync(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false), json.ProposeChangeResult),
            IpcMessages.ProposeAdminBootstrap => IpcJson.Pack(await _administration.ProposeAdminBootstrapAsync(
                Unpack(request, json.ProposeAdminBootstrapRequest), _principal!.UserSid, await CallerAsync(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false), json.ProposeAdminBootstrapResult),
            IpcMessages.GetAuthorizationAuditPage => IpcJson.Pack(await AuditPageAsync(
                Unpack(request, json.GetAuthorizationAuditPageRequest), cancellationToken).ConfigureAwait(false), json.GetAuthorizationAuditPageResult),
            _ => throw new InvalidOperationException(IpcErrorCodes.UnknownMessage),
        };
    }

    /// <summary>
    /// Passes the request's cursor, page size, day, user and outcome filters to the audit store.
    /// The entries and the continuation value it returns are wrapped unchanged.
    /// </summary>
    private async Task<GetAuthorizationAuditPageResult> AuditPageAsync(GetAuthorizationAuditPageRequest request, CancellationToken cancellationToken)
    {
        var (entries, next) = await _access.Audit.ReadPageAsync(
            request.Before, request.PageSize, request.Day, request.UserSid, request.Outcome, cancellationToken).ConfigureAwait(false);
        return new GetAuthorizationAuditPageResult(entries, next);
    }

    /// <summary>The wire shape of the caller's capabilities.</summary>
    private GetCallerCapabilitiesResult CapabilitiesResult(CallerCapabilities capabilities) => new(
        capabilities.ViewInstallation,
        capabilities.ManageInstallation,
        capabilities.IsAdmin,
        capabilities.MultiSessionHost,
        capabilities.PolicyWarningCode,
        capabilities.Companies is { } scope
            ? [.. scope.Viewed.Order(StringComparer.Ordinal).Select(id => new CompanyCapability(id, scope.Managed.Contains(id)))]
            : null)
    {
        // True for a token whose administrator rights are filtered out, and also for a caller
        // already recognised as an elevated administrator.
        ElevationWouldHelp = _principal is { FilteredAdministrator: true } || IpcAuthorizationRules.IsElevatedAdministrator(_principal),
        AdminGroupConfigured = capabilities.AdminGroupConfigured,
        PolicyUnusable = !capabilities.PolicyUsable,
    };
}
