using Lanmedor.Core.Domain;

namespace Lanmedor.Core.Routing;

/// <summary>The result of resolving a participant identifier into the two values stored on
/// the packet row at acceptance: the outcome and the resolved target, if any.</summary>
/// <param name="Outcome">The classified outcome.</param>
/// <param name="Target">The resolved target, when the outcome is
/// <see cref="RoutingOutcome.Resolved"/>; otherwise null.</param>
public sealed record RoutingResult(RoutingOutcome Outcome, RoutingTarget? Target)
{
    /// <summary>Whether the exchange may proceed to ERP.</summary>
    public bool IsResolved => Outcome == RoutingOutcome.Resolved;

    /// <summary>The processing-error reason code for a blocked outcome — the values share
    /// spelling: <c>routing_no_target</c>, <c>routing_multiple_targets</c>,
    /// <c>routing_inactive_target</c>, <c>routing_foreign_company</c>,
    /// <c>routing_null_participant</c>. Null for <see cref="RoutingOutcome.Resolved"/>.</summary>
    public string? ReasonCode => Outcome switch
    {
        RoutingOutcome.Resolved => null,
        RoutingOutcome.NullParticipant => "routing_null_participant",
        RoutingOutcome.NoTarget => "routing_no_target",
        RoutingOutcome.MultipleTargets => "routing_multiple_targets",
        RoutingOutcome.InactiveTarget => "routing_inactive_target",
        RoutingOutcome.ForeignCompany => "routing_foreign_company",
        _ => throw new InvalidOperationException("Unhandled routing outcome."),
    };
}

/// <summary>The explicit routing resolver: a pure function of its arguments, executed synchronously
/// before archive persistence and as part of acceptance. A null
/// identifier is a blocked outcome recorded on accepted rows, never an
/// absence of the outbound section; unknown identifiers resolve per
/// the rule below and are never guessed.</summary>
public static class RoutingResolver
{
    /// <summary>Resolves a receiver participant identifier
    /// against the processor's routing table:
    /// <list type="bullet">
    ///   <item><description><b>Null</b> — the bus could not route back to the sender; the named
    ///   blocked state, inbound persisted, outbound dispatch blocked.</description></item>
    ///   <item><description><b>Exactly one</b> configured target with
    ///   <c>active=true</c> — resolved to
    ///   its CompanyId and file-drop path; dispatch proceeds after
    ///   ERP returns an approve response.</description></item>
    ///   <item><description><b>Several active matches</b> — blocked
    ///   until the target table is unambiguous.</description></item>
    ///   <item><description><b>No target</b> — blocked until the table is configured
    ///   (the requests section).</description></item>
    ///   <item><description><b>Target not active</b> — routable to nothing;
    ///   no substitute is selected (the specification,
    ///   the requests section point 1).</description></item>
    ///   <item><description><b>Target in another company</b> — wrong-company
    ///   routing protection; blocked.</description></item>
    /// </list></summary>
    public static RoutingResult Resolve(
        string? receiverParticipantId,
        string leasingCompanyId,
        IReadOnlyList<RoutingTarget> table)
    {
        // Both guards throw before any outcome is chosen: a missing company or table is a caller
        // error, not a blocked outcome recorded on the row.
        ArgumentException.ThrowIfNullOrEmpty(leasingCompanyId);
        ArgumentNullException.ThrowIfNull(table);

        // Empty counts as null here: both give NullParticipant before the table is searched.
        if (string.IsNullOrEmpty(receiverParticipantId))
        {
            return new RoutingResult(RoutingOutcome.NullParticipant, null);
        }

        // Ordinal, the same discipline as idempotency keys: a routing identifier
        // is a registry token, not linguistic text — two identifiers differing
        // only by culture-specific collation are different brokers.
        var matches = table
            .Where(t => string.Equals(t.ParticipantId, receiverParticipantId, StringComparison.Ordinal))
            .ToList();

        if (matches.Count == 0)
        {
            return new RoutingResult(RoutingOutcome.NoTarget, null);
        }

        // Inactive rows are dropped only after matches are counted, so an identifier present only
        // as inactive rows gives InactiveTarget, not NoTarget.
        var active = matches.Where(t => t.Active).ToList();
        if (active.Count == 0)
        {
            return new RoutingResult(RoutingOutcome.InactiveTarget, null);
        }

        // Uniqueness is judged among active rows only: one active row plus any number of inactive
        // duplicates still resolves. The pattern also binds that single row as target.
        if (active.Count > 1 || active[0] is not { } target)
        {
            return new RoutingResult(RoutingOutcome.MultipleTargets, null);
        }

        // The company is checked last, so two active matches in different companies give
        // MultipleTargets, not ForeignCompany. Example: P1 inactive in company A, P1 active in
        // company B, leasing company A gives ForeignCompany.
        if (!string.Equals(target.CompanyId, leasingCompanyId, StringComparison.Ordinal))
        {
            return new RoutingResult(RoutingOutcome.ForeignCompany, null);
        }

        return new RoutingResult(RoutingOutcome.Resolved, target);
    }
}
