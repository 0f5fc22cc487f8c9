/*
 * Tests the core's pure rules: error classification, the retry ladder, mapping an envelope to
 * per-axis states, numbering axis changes, resolving routes, and the idempotency key. Each test
 * calls the members directly with hand-built input, with no I/O and no clock.
 */
using System.Text;
using Lanmedor.Core.Domain;
using Lanmedor.Core.Errors;
using Lanmedor.Core.Identity;
using Lanmedor.Core.Mapping;
using Lanmedor.Core.Routing;

namespace Lanmedor.Tests.Core;

public sealed class CoreRulesTests
{
    /// <summary>
    /// A known code decides the class whatever the status: duplicate_document is Accepted even
    /// under 401, and invalid_body is Permanent even under 500. An unknown code, or no code, falls
    /// back to the status: 403 is Configuration, 429 and 502 are Transient, 404 is Permanent and
    /// 204 is Accepted.
    /// </summary>
    [Theory]
    [InlineData(401, "duplicate_document", ErrorClass.Accepted, true)]
    [InlineData(500, "invalid_body", ErrorClass.Permanent, true)]
    [InlineData(403, null, ErrorClass.Configuration, false)]
    [InlineData(429, "made_up_code", ErrorClass.Transient, false)]
    [InlineData(502, null, ErrorClass.Transient, false)]
    [InlineData(404, null, ErrorClass.Permanent, false)]
    [InlineData(204, null, ErrorClass.Accepted, false)]
    public void Classifier_lets_a_known_code_win_over_the_status(int status, string? code, ErrorClass expected, bool known)
    {
        var result = ErrorClassifier.ClassifyResponse(status, code);

        Assert.Equal(expected, result.Class);
        Assert.Equal(known, result.IsKnownCode);
    }

    [Fact]
    public void Retry_policy_climbs_the_ladder_and_stops_at_the_cap()
    {
        var policy = new RetryPolicy(cap: 10);

        Assert.Equal(RetryAction.Complete, policy.Decide(ErrorClass.Accepted, 0, null).Action);
        Assert.Equal(RetryAction.PauseCompany, policy.Decide(ErrorClass.Configuration, 3, null).Action);
        // Attempt index 2, the third transient attempt, waits five minutes.
        Assert.Equal(TimeSpan.FromMinutes(5), policy.Decide(ErrorClass.Transient, 2, null).Delay);
        // A Retry-After hint below zero gives a zero delay, not a negative one.
        Assert.Equal(TimeSpan.Zero, policy.Decide(ErrorClass.Transient, 0, TimeSpan.FromSeconds(-5)).Delay);
        // Far up the ladder, the backoff stays at thirty minutes.
        Assert.Equal(TimeSpan.FromMinutes(30), RetryPolicy.Backoff(40));
        // Attempt index 9 is the tenth attempt and reaches the cap of 10, so the item moves to
        // error with the cap reason and a count of 10.
        var last = policy.Decide(ErrorClass.Transient, 9, null);
        Assert.Equal((RetryAction.MoveToError, RetryPolicy.RetryCapReachedCode, 10), (last.Action, last.ReasonCode, last.TransientAttempts));
        // LeaseLost is not a class this policy decides, so it is rejected as out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => policy.Decide(ErrorClass.LeaseLost, 0, null));
    }

    [Fact]
    public void State_mapper_reports_the_first_failed_check_and_lets_a_failed_mls_leg_win()
    {
        var at = DateTimeOffset.UnixEpoch;
        // Validation passed, but identifiers failed with a known code and the duplicate check
        // failed with a string that is not a code. Peppol delivery passed, but the mls leg failed.
        var envelope = new EnvelopeSnapshot
        {
            Validation = new PhaseSnapshot(PhaseStatus.Success, null, at),
            Identifiers = new PhaseSnapshot(PhaseStatus.Failed, "seller_identity_mismatch", at),
            DuplicateCheck = new PhaseSnapshot(PhaseStatus.Failed, "Not A Code", at),
            PeppolDelivery = new PhaseSnapshot(PhaseStatus.Success, null, at),
            Mls = new PhaseSnapshot(PhaseStatus.Failed, "mls_timeout", at),
            Tdd = TddStatus.Generated,
        };

        var observations = StateMapper.MapEnvelope(envelope);

        // Validation reports only its first failed check. A failed mls leg makes delivery an error
        // even though the other leg succeeded. A generated tdd still maps to NotStarted.
        Assert.Equal(
            [(Axis.Validation, AxisState.Rejected, "seller_identity_mismatch"), (Axis.Delivery, AxisState.DeliveryError, "mls_timeout"), (Axis.Tdd, AxisState.NotStarted, null)],
            observations.Select(o => (o.Axis, o.State, o.ReasonCode)));
        // seller_identity_mismatch in the envelope trips the identity breaker, as
        // sender_unverified does as a response code; forbidden does not.
        Assert.True(StateMapper.TripsIdentityBreaker(envelope));
        Assert.True(ErrorClassifier.TripsIdentityBreaker("sender_unverified"));
        Assert.False(ErrorClassifier.TripsIdentityBreaker("forbidden"));
        // A string with spaces and capitals is not a closed code, and an unknown phase status
        // parses to null.
        Assert.Null(StateMapper.ClosedCode("Not A Code"));
        Assert.Null(StateMapper.ParsePhaseStatus("done"));
    }

    [Fact]
    public void Axis_tracker_numbers_only_real_changes()
    {
        // The first observation starts the axis at change number 1.
        var first = AxisTracker.Advance(null, new AxisObservation(Axis.Delivery, AxisState.Unknown));
        var confirmed = AxisTracker.Advance(first, new AxisObservation(Axis.Delivery, AxisState.Delivered, ConfirmedByRecipient: true));

        Assert.Equal(new AxisProgress(AxisState.Unknown, false, 1), first);
        // Advance returns null when neither the state nor the confirmation changes, so repeated
        // observations get no number. The confirmed delivery above moves the number to 2.
        Assert.Null(AxisTracker.Advance(first, new AxisObservation(Axis.Delivery, AxisState.Unknown)));
        Assert.Equal(new AxisProgress(AxisState.Delivered, true, 2), confirmed);
        // A later observation without the confirmation flag is not counted as a change.
        Assert.Null(AxisTracker.Advance(confirmed, new AxisObservation(Axis.Delivery, AxisState.Delivered)));
    }

    [Fact]
    public void Routing_resolves_one_active_target_of_the_company_only()
    {
        // A local helper, so the rows differ only in participant, company and active flag.
        RoutingTarget Target(string participant, string company, bool active) =>
            new(participant, company, ModuleId.Pu, "2020000000", active);
        // Participant 0245:3 is listed twice as active for company A, and 0245:4 belongs to
        // company B.
        var table = new[]
        {
            Target("0245:1", "A", true), Target("0245:2", "A", false), Target("0245:3", "A", true),
            Target("0245:3", "A", true), Target("0245:4", "B", true),
        };

        Assert.Equal(RoutingOutcome.Resolved, RoutingResolver.Resolve("0245:1", "A", table).Outcome);
        Assert.Equal(RoutingOutcome.InactiveTarget, RoutingResolver.Resolve("0245:2", "A", table).Outcome);
        // Two active rows for one participant and company are reported as ambiguous rather than
        // merged.
        Assert.Equal(RoutingOutcome.MultipleTargets, RoutingResolver.Resolve("0245:3", "A", table).Outcome);
        // A target owned by another company gets its own reason code, not NoTarget.
        Assert.Equal("routing_foreign_company", RoutingResolver.Resolve("0245:4", "A", table).ReasonCode);
        Assert.Equal(RoutingOutcome.NoTarget, RoutingResolver.Resolve("0245:5", "A", table).Outcome);
        Assert.Equal(RoutingOutcome.NullParticipant, RoutingResolver.Resolve(null, "A", table).Outcome);
    }

    [Fact]
    public async Task Idempotency_key_folds_the_company_in_and_streams_the_same()
    {
        var xml = Encoding.UTF8.GetBytes("<Invoice/>");

        var key = IdempotencyKey.Compute("A", xml);

        // 64 lowercase hex characters, the length of a SHA-256 digest.
        Assert.Matches("^[0-9a-f]{64}$", key);
        // The same XML under another company gives another key.
        Assert.NotEqual(key, IdempotencyKey.Compute("B", xml));
        // Moving a character from the company id to the content changes the key, so the two parts
        // are kept apart rather than simply joined.
        Assert.NotEqual(IdempotencyKey.Compute("AB", "C"u8), IdempotencyKey.Compute("A", "BC"u8));
        // The streaming form over the same bytes gives the same key.
        Assert.Equal(key, await IdempotencyKey.ComputeAsync("A", new MemoryStream(xml), CancellationToken.None));
    }
}
