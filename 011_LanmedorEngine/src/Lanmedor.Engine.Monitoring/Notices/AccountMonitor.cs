/*
 * Runs one account-monitoring poll for a company. It reads the stored notices cursor, fetches one
 * page of notices, forwards each named notice as an info alert, and advances the cursor only when
 * the page is accepted and returns a new cursor. Every API result goes through ObserveAsync, which
 * records it on the company lanes and raises a warning when the lane reports a missing account
 * scope. A credential-expiring notice that carries an expiry is held back rather than forwarded.
 * Its expiry, the identity response's credential expiry and the caller's user-entered expiry are
 * then evaluated together by the key-expiry monitor, after both fetches finish.
 */
using System.Text.RegularExpressions;
using Lanmedor.Api;
using Lanmedor.Api.Wire;
using Lanmedor.Core;
using Lanmedor.Engine.Monitoring.Alerts;
using Lanmedor.Engine.Monitoring.Keys;
using Lanmedor.Engine.Monitoring.Lanes;
using Lanmedor.Queue;
using Lanmedor.Queue.Repositories;

namespace Lanmedor.Engine.Monitoring.Notices
{
    /// <summary>
    /// The account-monitoring tick (§13.5): notices, and the account/credential validity
    /// read-only lanes.
    /// </summary>
    public sealed partial class AccountMonitor
    {
        /// <summary>Fixed code for a notice name that fails lowercase-machine-name validation (§13.5).</summary>
        public const string GenericNoticeCode = "account_notice";
        /// <summary>Machine-code alert emitted when the account lane reports a missing account scope.</summary>
        public const string AccountScopeMissingCode = "account_scope_missing";

        /// <summary>
        /// Upper bound for a name forwarded verbatim; a 65-character name that matches the pattern
        /// still maps to GenericNoticeCode.
        /// </summary>
        private const int MaxNoticeNameLength = 64;
        /// <summary>
        /// Lane key under which the company's notice cursor is both read and stored.
        /// </summary>
        private const string NoticesLane = "notices";
        /// <summary>
        /// Compared ordinally, so a differently cased name is not treated as the
        /// expiring-credential notice.
        /// </summary>
        private const string CredentialExpiringNotice = "account.credential.expiring";

        private readonly RpApiClient _client;
        private readonly CompanyLaneStore _lanes;
        private readonly KeyExpiryMonitor _keyExpiry;
        private readonly AlertDispatcher _alerts;
        private readonly RpQueueDatabase _database;
        private readonly TimeProvider _time;

        public AccountMonitor(
            RpApiClient client,
            CompanyLaneStore lanes,
            KeyExpiryMonitor keyExpiry,
            AlertDispatcher alerts,
            RpQueueDatabase database,
            TimeProvider time)
        {
            ArgumentNullException.ThrowIfNull(client);
            ArgumentNullException.ThrowIfNull(lanes);
            ArgumentNullException.ThrowIfNull(keyExpiry);
            ArgumentNullException.ThrowIfNull(alerts);
            ArgumentNullException.ThrowIfNull(database);
            ArgumentNullException.ThrowIfNull(time);
            _client = client;
            _lanes = lanes;
            _keyExpiry = keyExpiry;
            _alerts = alerts;
            _database = database;
            _time = time;
        }

        public async Task PollAsync(ApiCaller caller, DateTimeOffset? userEnteredExpiresAt, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(caller);
            // Taken once, so the lane observations and the cursor write in this poll share one
            // timestamp.
            var now = _time.GetUtcNow();
            // Stays null unless an accepted page holds an expiring-credential notice with an
            // expiry; if the page holds several, the last one wins.
            DateTimeOffset? noticeExpiresAt = null;

            // Notices — one page from the stored cursor; nothing advances on a failed
            // fetch (§13.5).
            string? cursor;
            // The reader is disposed before the notices fetch, so no database handle stays open
            // across the API call.
            await using (var reader = await _database.OpenReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                cursor = await CompanyCursorRepository
                    .GetAsync(reader, caller.CompanyId, NoticesLane, cancellationToken)
                    .ConfigureAwait(false);
            }

            var notices = await _client.GetNoticesAsync(caller, cursor, cancellationToken).ConfigureAwait(false);
            // Observed before the acceptance check, so failed fetches also reach the lanes.
            await ObserveAsync(caller.CompanyId, notices, now, cancellationToken).ConfigureAwait(false);

            if (notices.IsAccepted)
            {
                // A null page or a null item list yields no iterations.
                foreach (var notice in notices.Value?.Items ?? [])
                {
                    // A notice with this name but no expiry falls through and is forwarded like
                    // any other notice.
                    if (string.Equals(notice.Name, CredentialExpiringNotice, StringComparison.Ordinal))
                    {
                        // Not forwarded when it carries an expiry (§13.5); assessed in memory
                        // against the user-entered expiry below.
                        if (notice.Notice?.ExpiresAt is { } apiExpiry)
                        {
                            noticeExpiresAt = apiExpiry;
                            continue;
                        }
                    }

                    // Unnamed notices are dropped; without this check NoticeCode would turn them
                    // into the generic code.
                    if (!string.IsNullOrEmpty(notice.Name))
                    {
                        await _alerts.NotifyOnlyAsync(
                            new RpAlert(NoticeCode(notice.Name), caller.CompanyId, AlertSeverity.Info), cancellationToken
                        ).ConfigureAwait(false);
                    }
                }

                // An accepted page that returns a cursor advances the scan position.
                if (notices.Value?.Cursor is { } nextCursor)
                {
                    // The cursor is written in its own unit of work, after the page's alerts are
                    // sent; an accepted page without a cursor leaves the stored position
                    // unchanged.
                    await using var uow = await _database.BeginAsync(cancellationToken).ConfigureAwait(false);
                    await CompanyCursorRepository
                        .SetAsync(uow, caller.CompanyId, NoticesLane, nextCursor, now, cancellationToken)
                        .ConfigureAwait(false);
                    await uow.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            // The /account/identity response may carry an expiry too (§13.5); assessed
            // alongside the other sources.
            DateTimeOffset? identityExpiresAt = null;
            // Fetched whether or not the notices call succeeded.
            var identity = await _client.GetAccountIdentityAsync(caller, cancellationToken).ConfigureAwait(false);
            await ObserveAsync(caller.CompanyId, identity, now, cancellationToken).ConfigureAwait(false);
            if (identity.IsAccepted)
            {
                // Only an accepted response contributes; a rejected one leaves this source null.
                identityExpiresAt = identity.Value?.Credential?.ExpiresAt;
            }

            // Runs even when all three sources are null.
            await _keyExpiry.EvaluateAsync(
                caller.CompanyId,
                new KeyExpirySources(userEnteredExpiresAt, noticeExpiresAt, identityExpiresAt),
                cancellationToken).ConfigureAwait(false);
        }

        private async Task ObserveAsync<T>(string companyId, ApiResult<T> result, DateTimeOffset now, CancellationToken cancellationToken)
            where T : class
        {
            _lanes.Observe(companyId, result, now);
            // Each true result raises a warning-level alert with the fixed scope-missing code.
            if (_lanes.ObserveAccountScope(companyId, result))
            {
                await _alerts.NotifyOnlyAsync(
                    new RpAlert(AccountScopeMissingCode, companyId, AlertSeverity.Warning), cancellationToken
                ).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The §13.5 machine name → §9.3 alert-code rule applied to an incoming notice name:
        /// only a name already a valid lowercase machine code forwards verbatim, anything
        /// else (oversize, wrong casing, not machine-shaped) uses the fixed
        /// <see cref="GenericNoticeCode"/>.
        /// </summary>
        public static string NoticeCode(string name)
        {
            // Example: "account.credential.expiring" is 27 characters and matches, so it is
            // forwarded as is; "Account.Notice" fails the first-character class and "" fails the
            // length test, so both become GenericNoticeCode.
            return name is { Length: > 0 and <= MaxNoticeNameLength } && NoticeNamePattern().IsMatch(name)
                ? name
                : GenericNoticeCode;
        }

        /// <summary>
        /// Requires a lowercase ASCII letter first, then lowercase letters, digits, dots or
        /// underscores; \z anchors at the true end, so a trailing newline cannot match. A match
        /// taking longer than 1000 ms throws a timeout exception.
        /// </summary>
        [GeneratedRegex("^[a-z][a-z0-9._]*\\z", RegexOptions.CultureInvariant, 1000)]
        private static partial Regex NoticeNamePattern();
    }
}
