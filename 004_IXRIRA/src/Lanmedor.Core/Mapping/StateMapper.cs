using System.Text.RegularExpressions;
using Lanmedor.Core.Domain;
using Lanmedor.Core.Errors;

namespace Lanmedor.Core.Mapping;

/// <summary>
/// Maps raw Belberia label lifecycle phase values onto <see cref="AxisState"/> membership
/// (agent-contract.txt §3.6 "Label axes map onto <see cref="AxisState"/> only"). A value the map
/// does not cover is unknown (§EC Mapper) — never invented and never guessed.
/// </summary>
public static partial class StateMapper
{
    /// <summary>
    /// POST /v1/labels transfer disposition (agent-contract.txt §3.3). <c>null</c> is the
    /// unknown-value totality path.
    /// </summary>
    public static AxisState? MapTransfer(ErrorClass answerClass) => answerClass switch
    {
        ErrorClass.Accepted => AxisState.AcceptedByBelberia,
        ErrorClass.Transient => AxisState.RetryPending,
        ErrorClass.Permanent => AxisState.PermanentError,
        _ => null,
    };

    /// <summary>
    /// Projects a label lifecycle envelope — §3.6 GET .../{tx}/status or §3.7 GET .../{tx} — onto the
    /// agent-readable <see cref="AxisObservation"/> membership. The two paths share one six-member
    /// preamble and diverge only in the fourth member (agent-contract.txt §3.9 Path variation (4/5)
    /// on validation, identifiers, duplicate_check; Path variation (5/5) on peppol_delivery); the
    /// group payload is ignored (not the deliverable). Order, append-only in phase-1.1's field order:
    /// Validation, Delivery, Tdd — the agent reads a duplicate number the orchestrator assigned as
    /// Validation.
    /// </summary>
    public static IReadOnlyList<AxisObservation> MapEnvelope(EnvelopeSnapshot envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        // Capacity 3 because each axis contributes at most one observation.
        var observations = new List<AxisObservation>(capacity: 3);

        // The first failed pre-delivery check is the point where the documents stopped (§3.6.1).
        if (FirstFailed(envelope.Validation, envelope.Identifiers, envelope.DuplicateCheck)
            is { } failed)
        {
            // Identifier and duplicate-check failures are also reported on the Validation axis. A
            // detail outside the closed grammar becomes null rather than raw text; for example,
            // "Bad Code" (uppercase and a space) or any 65-character value.
            observations.Add(new AxisObservation(
                Axis.Validation,
                AxisState.Rejected,
                ClosedCode(failed.Detail),
                ConfirmedByRecipient: false,
                failed.AtUtc));
        }

        // Delivery: a failed MLS leg supersedes Peppol (§3.6.4).
        if (MapDelivery(envelope) is { } delivery)
        {
            observations.Add(delivery);
        }

        // TDD. not_required is a complete NotRequired set; every other status observes itself.
        if (envelope.Tdd is { } tdd)
        {
            // An enum value outside the named members makes MapTdd throw
            // ArgumentOutOfRangeException, which propagates out of this method.
            observations.Add(new AxisObservation(Axis.Tdd, MapTdd(tdd), null, ConfirmedByRecipient: false, null));
        }

        // May be empty: no failed pre-delivery phase, no reportable delivery state and no TDD
        // status yields no observations.
        return observations;
    }

    /// <summary>
    /// The Identifier Breaker's one trigger as this SDK observes it: the pre-delivery identity
    /// rejection (agent-contract.txt §3.6.6 + §3.6.1 paragraph 2, final as amended by phase-2 v2). One
    /// predicate shared by <see cref="SendOptions.FailFastOnIdentifierUnresolved"/> (the gate) and the
    /// lane's breaker (the pause): letting the two drift apart would pause a lane for a rejection that
    /// was never raised.
    /// <para>
    /// MLS too (<c>mls_recipient_unresolved</c>): the recipient the orchestrator asked MLS to reach is
    /// itself the identifier it could not resolve on the inbound institution's registered line. Scoping
    /// the clause to the Peppol phase left a committed <c>mls_recipient_unresolved</c> failure ungated —
    /// every later send under the fail-fast opt-in ran and failed — and left the membership equation
    /// (the parent ruling RULING-20260515-09) unclosed against the backend.
    /// </para>
    /// </summary>
    public static bool TripsIdentityBreaker(EnvelopeSnapshot envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        // All five phases are checked, MLS included, and any single failed phase whose detail the
        // classifier flags trips the breaker. Absent (null) phases never match the pattern.
        return new[]
        {
            envelope.Validation, envelope.Identifiers, envelope.DuplicateCheck,
            envelope.PeppolDelivery, envelope.Mls,
        }.Any(p => p is { Status: PhaseStatus.Failed }
            && ErrorClassifier.TripsIdentityBreaker(p.Detail));
    }

    /// <summary>
    /// The direction mapper over the TDD states this SDK observes
    /// (agent-contract.txt §3.6 rows 12-14, §3.9 Path variation (3/5)): not_required is a complete
    /// NotRequired set; pending and generated are both not yet filed (NotStarted); rejected is a
    /// competent file the institution declined (RejectedByFs); failed was never filed (NotFiled); the
    /// remaining statuses map onto their namesakes. A member the switch lacks throws (the classifier
    /// pinning).
    /// </summary>
    public static AxisState MapTdd(TddStatus status) => status switch
    {
        TddStatus.NotRequired => AxisState.NotRequired,
        TddStatus.Pending or TddStatus.Generated => AxisState.NotStarted,
        TddStatus.Submitted => AxisState.Sent,
        TddStatus.Accepted => AxisState.Confirmed,
        TddStatus.Rejected => AxisState.RejectedByFs,
        TddStatus.Failed => AxisState.NotFiled,
        TddStatus.CorrectionRequired => AxisState.CorrectionRequired,
        TddStatus.Withdrawn => AxisState.Withdrawn,
        TddStatus.Superseded => AxisState.Superseded,
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, message: null),
    };

    /// <summary>
    /// Parses a raw wire phase status into the typed 5-value set (agent-contract.txt §3.6). <c>null</c>
    /// means the value is outside the set — the caller treats the phase as unknown (§3.6.5).
    /// </summary>
    public static PhaseStatus? ParsePhaseStatus(string value) => value switch
    {
        "pending" => PhaseStatus.Pending,
        "in_progress" => PhaseStatus.InProgress,
        "success" => PhaseStatus.Success,
        "failed" => PhaseStatus.Failed,
        "not_applicable" => PhaseStatus.NotApplicable,
        _ => null,
    };

    /// <summary>
    /// Parses a raw wire TDD status into the typed 10-value set (agent-contract.txt §3.6.4). <c>null</c>
    /// means the value is outside the set.
    /// </summary>
    public static TddStatus? ParseTddStatus(string value) => value switch
    {
        "not_required" => TddStatus.NotRequired,
        "pending" => TddStatus.Pending,
        "generated" => TddStatus.Generated,
        "submitted" => TddStatus.Submitted,
        "accepted" => TddStatus.Accepted,
        "rejected" => TddStatus.Rejected,
        "failed" => TddStatus.Failed,
        "correction_required" => TddStatus.CorrectionRequired,
        "withdrawn" => TddStatus.Withdrawn,
        "superseded" => TddStatus.Superseded,
        _ => null,
    };

    // Closed-code surface: ^[a-z][a-z0-9_]*$, ≤ 64 chars (agent-contract.txt §3.6.3, §3.7 grammar).
    public static string? ClosedCode(string? value) =>
        value is { Length: > 0 and <= 64 } && ClosedCodePattern().IsMatch(value) ? value : null;

    /// <summary>
    /// The §3.6 Table 4 + Note 1 lifecycle delivery rows (paths (4/5) and (5/5)); the line's outcome
    /// enum is unaffected.
    /// <para>
    /// <b>Mls failed</b> (Note 1 / rows H/J): an institution that does not route to Peppol does not
    /// fail this axis. MLS failures are folded into the multi-axis failure family: row J when the
    /// Peppol leg remains active for a non-MLS line (non-terminal), row H when the line is pure MLS.
    /// Both read <c>delivery_error</c>; the difference is whether the Peppol leg continues.
    /// </para>
    /// <para>
    /// <b>PeppolDelivery failed</b> — the detail stays the closed simple code, falling back to the
    /// closed retry hint when the phase carries none.
    /// </para>
    /// </summary>
    private static AxisObservation? MapDelivery(EnvelopeSnapshot envelope)
    {
        // §3.6 Note 1 / rows H and J (phase-2 v3): a failed MLS leg surfaces as delivery_error on
        // the Delivery axis, NOT as the legacy silent not_applicable. The row differs only in
        // whether the Peppol leg continues — both read delivery_error.
        if (envelope.Mls is { Status: PhaseStatus.Failed } mlsFailed)
        {
            // Checked before Peppol so a failed MLS leg wins even when Peppol succeeded or is
            // still in progress. Its detail has no retry-hint fallback, so a detail outside the
            // closed grammar leaves the code null.
            return new AxisObservation(
                Axis.Delivery,
                AxisState.DeliveryError,
                ClosedCode(mlsFailed.Detail),
                ConfirmedByRecipient: false,
                mlsFailed.AtUtc);
        }

        if (envelope.PeppolDelivery is not { } peppol)
        {
            // With no MLS failure and no Peppol phase there is nothing to report on the Delivery
            // axis.
            return null;
        }

        // Pending and NotApplicable return null, so no Delivery observation is emitted. On
        // Success, ConfirmedByRecipient is true only when MLS also succeeded. The timestamp
        // prefers the MLS AtUtc and falls back to Peppol's when MLS is absent, not successful, or
        // carries no time.
        return peppol.Status switch
        {
            PhaseStatus.InProgress => new AxisObservation(
                Axis.Delivery, AxisState.Unknown, null, ConfirmedByRecipient: false, peppol.AtUtc),
            PhaseStatus.Success => new AxisObservation(
                Axis.Delivery,
                AxisState.Delivered,
                null,
                ConfirmedByRecipient: envelope.Mls is { Status: PhaseStatus.Success },
                (envelope.Mls is { Status: PhaseStatus.Success } mlsSuccess ? mlsSuccess.AtUtc : null)
                ?? peppol.AtUtc),
            // The detail stays the closed simple code; the closed retry hint stands in when the phase
            // carries no detail.
            PhaseStatus.Failed => new AxisObservation(
                Axis.Delivery,
                AxisState.DeliveryError,
                ClosedCode(peppol.Detail) ?? ClosedCode(envelope.RetryHint),
                ConfirmedByRecipient: false,
                peppol.AtUtc),
            _ => null,
        };
    }

    /// <summary>
    /// Returns the first failed phase in argument order, so Validation outranks Identifiers, which
    /// outranks DuplicateCheck, and only that one's detail is reported. Null entries are skipped,
    /// and when nothing failed the result is null.
    /// </summary>
    private static PhaseSnapshot? FirstFailed(params PhaseSnapshot?[] phases) =>
        phases.FirstOrDefault(p => p is { Status: PhaseStatus.Failed });

    // The closed-code grammar ^[a-z][a-z0-9_]*$ (agent-contract.txt §3.7),
    // ≤ 64 chars (§3.6.3) — the one source, its pattern emitted at build by [GeneratedRegex].
    [GeneratedRegex("^[a-z][a-z0-9_]*\\z", RegexOptions.CultureInvariant)]
    private static partial Regex ClosedCodePattern();
}
