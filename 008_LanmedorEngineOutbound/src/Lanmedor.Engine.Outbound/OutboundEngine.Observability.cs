/*
 * Declares the outbound engine's structured log events as source-generated LoggerMessage partial
 * methods, each with a fixed event id, level and message template. The other engine files call
 * them at each step: claims queued and refused, submit answers, archival, pauses and resumptions,
 * alerts, file faults, skipped outbox rows and ended tracking. Template placeholders bind to the
 * parameters of the same name.
 */
using Microsoft.Extensions.Logging;
using Lanmedor.Core;
using Lanmedor.Core.Domain;
using Lanmedor.Core.Errors;
using Lanmedor.Core.Lanes;
using Lanmedor.Core.Mapping;
using Lanmedor.Core.Naming;
using Lanmedor.FileContract;
using Lanmedor.Queue.Model;
using Lanmedor.Queue.Repositories;

namespace Lanmedor.Engine.Outbound;

/// <summary>
/// OPR-6.6: the structured log on the outbound side — per-item
/// outcomes, archival moves, lane pauses and resumptions, alerts, and file
/// faults.
/// </summary>
public sealed partial class OutboundEngine
{
    /// <summary>
    /// Logged after the queue insert commits, so the item is durable before any submission.
    /// </summary>
    [LoggerMessage(
        EventId = 10001,
        Level = LogLevel.Information,
        Message = "Outbound item {ItemId} queued before any network call")]
    private partial void LogQueued(long itemId);

    /// <summary>
    /// A status of 0 is logged when the answer carried no HTTP status.
    /// </summary>
    [LoggerMessage(
        EventId = 10002,
        Level = LogLevel.Information,
        Message = "Outbound item {ItemId} answered {AnswerClass} (HTTP {Status})")]
    private partial void LogSubmitAnswer(long itemId, ErrorClass answerClass, int status);

    [LoggerMessage(
        EventId = 10003,
        Level = LogLevel.Information,
        Message = "Outbound item {ItemId} archived")]
    private partial void LogArchived(long itemId);

    /// <summary>
    /// The code is logged as "none" when it is null.
    /// </summary>
    [LoggerMessage(
        EventId = 10004,
        Level = LogLevel.Warning,
        Message = "Outbound item {ItemId} moved to ERROR with {Code}")]
    private partial void LogMovedToError(long itemId, string code);

    [LoggerMessage(
        EventId = 10005,
        Level = LogLevel.Warning,
        Message = "Outbound claim refused before submission with {Code}")]
    private partial void LogRefused(string code);

    /// <summary>
    /// The disposition is "accepted" or "error", matching the folder the duplicate is archived to.
    /// </summary>
    [LoggerMessage(
        EventId = 10006,
        Level = LogLevel.Information,
        Message = "Outbound claim of already keyed bytes ({ItemId}, {Disposition}) archived without a submission")]
    private partial void LogDuplicateClaim(long itemId, string disposition);

    /// <summary>
    /// Used for pickup diagnostics, newly seen round faults and startup recovery problems. A fault
    /// already reported in the previous round is not logged again.
    /// </summary>
    [LoggerMessage(
        EventId = 10007,
        Level = LogLevel.Warning,
        Message = "File contract diagnostic {Code}")]
    private partial void LogFileDiagnostic(string code);

    /// <summary>
    /// Logged when an item step is stopped by a classified file fault. The step returns false, so
    /// the item is retried next round.
    /// </summary>
    [LoggerMessage(
        EventId = 10008,
        Level = LogLevel.Warning,
        Message = "Outbound item step stopped by a file fault {Code}; retried next round")]
    private partial void LogItemFault(string code);

    /// <summary>
    /// Every alert is logged before it is sent to the notifier.
    /// </summary>
    [LoggerMessage(
        EventId = 10009,
        Level = LogLevel.Warning,
        Message = "Alert {Code} raised ({Severity})")]
    private partial void LogAlert(string code, AlertSeverity severity);

    /// <summary>
    /// Logged when a lane state change pauses a company, together with its Error alert.
    /// </summary>
    [LoggerMessage(
        EventId = 10010,
        Level = LogLevel.Warning,
        Message = "A company's outbound lane paused with {Code}")]
    private partial void LogPaused(string code);

    /// <summary>
    /// The submission step returns false, so the row waits for a later round.
    /// </summary>
    [LoggerMessage(
        EventId = 10011,
        Level = LogLevel.Warning,
        Message = "Outbound item {ItemId} waits: its company is no longer configured")]
    private partial void LogCompanyNotConfigured(long itemId);

    /// <summary>
    /// The reason is one of "document_fields_missing", "branch_unresolved" or "event_id_mismatch".
    /// </summary>
    [LoggerMessage(
        EventId = 10012,
        Level = LogLevel.Warning,
        Message = "Status outbox row {OutboxId} left pending: {Reason}")]
    private partial void LogOutboxSkipped(long outboxId, string reason);

    /// <summary>
    /// The end is Terminal, when both axes reached a terminal state, or Expired, when the tracking
    /// horizon passed.
    /// </summary>
    [LoggerMessage(
        EventId = 10014,
        Level = LogLevel.Information,
        Message = "Outbound item {ItemId} status tracking ended ({End})")]
    private partial void LogTrackingEnded(long itemId, OutboundTrackingEnd end);

    [LoggerMessage(
        EventId = 10013,
        Level = LogLevel.Warning,
        Message = "Outbound item {ItemId} changed state but its branch is no longer configured; no status file")]
    private partial void LogEventWithoutBranch(long itemId);

    /// <summary>
    /// Logged only when a route success actually changed the lane state.
    /// </summary>
    [LoggerMessage(
        EventId = 10015,
        Level = LogLevel.Information,
        Message = "A company's outbound lane resumed: {Route} answered again")]
    private partial void LogLaneResumed(string route);

    /// <summary>
    /// Raised once per claim per run, because refused claim ids are remembered.
    /// </summary>
    [LoggerMessage(
        EventId = 10016,
        Level = LogLevel.Error,
        Message = "An archive plan was refused (SEC-C1); the claim is left in .rp-work for the operator")]
    private partial void LogArchivePlanRefused();

    /// <summary>
    /// A latch makes this and the resume message below log once per transition rather than every
    /// round.
    /// </summary>
    [LoggerMessage(
        EventId = 10017,
        Level = LogLevel.Warning,
        Message = "Outbound claims held: the access policy is unusable, so the owner check cannot be determined")]
    private partial void LogClaimsHeld();

    [LoggerMessage(
        EventId = 10018,
        Level = LogLevel.Information,
        Message = "Outbound claims resumed: the access policy is usable again")]
    private partial void LogClaimsResumed();
}
