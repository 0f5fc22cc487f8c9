using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Lanmedor.Core;
using Lanmedor.Settings;

namespace Lanmedor.Ipc;

/// <summary>
/// Serves one connected IPC client: reads framed requests off the pipe stream, dispatches them
/// to the real RP service interfaces, and writes responses (and, once subscribed, notifications)
/// back.
///
/// Dispatch table, response correlation, the bounded drop-oldest subscriber queue (capacity 256)
/// and payload unpacking keep the desktop client working unchanged.
///
/// Multi-client: several handlers run concurrently, one per connection. The response-write
/// mutex and the notification relay are per-handler - a push reaches exactly the clients that
/// subscribed. The wrapped service singletons (<see cref="SettingsIpcHandler"/>,
/// <see cref="IRpStateProvider"/>, ...) are expected to be thread-safe; this type's own
/// mutable state is per connection.
///
/// Per-connection hardening: a per-connection <see cref="IdleTimeout"/> on framed reads (a silent
/// client is closed and logged), a <see cref="WriteDeadline"/> on response/push writes (a
/// live-but-wedged client is disconnected), and <see cref="DisposeAsync"/> tearing down the
/// write-serializing semaphore and the closing CTS. CancellationToken propagation handles the
/// orphaned-worker case.
///
/// Caller identity / access control: each admitted connection carries the named-pipe
/// <see cref="CallerPrincipal"/>; refusals are recorded in the authorization audit log, and push
/// fan-out is filtered per subscriber.
/// </summary>
public sealed partial class IpcConnectionHandler : IAsyncDisposable
{
    /// <summary>
    /// Per-connection idle deadline on framed reads: a connection that sends no frame for this
    /// long is disconnected and logged. 5 minutes. Side benefit: peer-close detection now lands
    /// within this window even for orphaned channels.
    /// </summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Deadline on the caller's FIRST frame, measured from accept. Bounding the pre-admission
    /// window keeps open-then-silent connections from lingering.
    /// </summary>
    public static readonly TimeSpan FirstFrameTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long a response or push write may block before the connection is declared wedged
    /// (a client that stopped reading but keeps the pipe open).
    /// 30 s is far above any legitimate local pipe stall; the disconnect is logged.
    /// </summary>
    public static readonly TimeSpan WriteDeadline = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Bounded outbound queue capacity for relayed push notifications: a slow or stalled
    /// subscriber turns into drops at its own handler instead of stalls or unbounded growth at
    /// the publisher.
    /// </summary>
    public const int PushQueueCapacity = 256;

    /// <summary>
    /// Write-error code surfaced when a response/push write is closed by the deadline
    /// (as opposed to the connection-wide token or a caller cancellation).
    /// </summary>
    internal const string WriteDeadlineCode = "ipc_write_deadline";

    /// <summary>Audit message for connection-scoped refusals (the connection cap).</summary>
    internal const string ConnectionAuditMessage = "(connection)";

    /// <summary>Audit-only rule on a refusal record: the caller already holds the configured
    /// number of connections - no capability decision was made.</summary>
    internal const string ConnectionCapRule = "ConnectionCap";

    /// <summary>Metadata recorded on allowed admissions, sensitive-message completions, and subscriptions.</summary>
    internal const string NoRule = "none";

    private readonly Stream _transport;
    /// <summary>
    /// Null for non-pipe transports; ReadPrincipal then returns no identity.
    /// </summary>
    private readonly NamedPipeServerStream? _pipe;
    private readonly ICallerIdentityProvider _identity;
    private readonly string _machineName;
    private readonly SettingsIpcHandler _settingsHandler;
    private readonly IRpStateProvider _state;
    private readonly ICompanyKeyTester _keyTester;
    private readonly ICompanyBreakerControl _breaker;
    private readonly IUpdatePostponeControl _update;
    private readonly IRpNotificationSource _notifications;
    private readonly IRpDiagnostics _diagnostics;
    private readonly IpcAccessControl _access;
    private readonly IAccessAdministration _administration;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    // Writing a response must not interleave with a push notification from another publishing thread.
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    // Relayed notifications enter the bounded queue through TryWrite and leave it only through
    // PumpPushesAsync's visibility filter; drop-oldest keeps the publisher non-blocking.
    private readonly Channel<IpcNotification> _pushQueue = Channel.CreateBounded<IpcNotification>(
        new BoundedChannelOptions(PushQueueCapacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });

    // Shared transport-closure token: end this connection's handler, and (through LinkedCts)
    // its blocked read and any in-flight write. Cancelled by connection teardown and the write
    // deadline; never by a remote peer's EOF (the read loop observes that directly).
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// 0 while open; set to 1 by the first write that tears the connection down.
    /// </summary>
    private int _closed; // first cancellation of a stalled write owns the close/log

    private CallerPrincipal? _principal;
    private IDisposable? _admission; // the caller's connection-cap slot, released by DisposeAsync
    private IDisposable? _pending; // the accept's pre-handshake reaper ref, released on admission or exit
    /// <summary>
    /// Once true, the read loop switches from FirstFrameTimeout to IdleTimeout and skips admission.
    /// </summary>
    private bool _admitted; // the first frame was admitted - the idle deadline now applies
    private EventHandler<IpcNotification>? _pushSubscription;
    private Task? _pushPump;
    private bool _subscribed;

    public IpcConnectionHandler(
        NamedPipeServerStream pipe,
        ICallerIdentityProvider identity,
        string machineName,
        SettingsIpcHandler settingsHandler,
        IRpStateProvider state,
        ICompanyKeyTester keyTester,
        ICompanyBreakerControl breaker,
        IUpdatePostponeControl update,
        IRpNotificationSource notifications,
        IRpDiagnostics diagnostics,
        IpcAccessControl access,
        TimeProvider? time = null,
        ILogger? logger = null,
        IAccessAdministration? administration = null)
        : this(pipe ?? throw new ArgumentNullException(nameof(pipe)), pipe, identity, machineName, settingsHandler,
               state, keyTester, breaker, update, notifications, diagnostics, access, time, logger, administration)
    {
    }

    /// <summary>
    /// Core constructor: serves a connection over <paramref name="transport"/>.
    /// <paramref name="identityPipe"/> is the pipe to read the caller identity from (the same
    /// object as <paramref name="transport"/> in the production path; null when the transport is
    /// not a pipe - identity then stays unavailable and the connection is read-only). Internal:
    /// the protocol tests drive it over an anonymous-pipe pair with an injected provider.
    /// </summary>
    internal IpcConnectionHandler(
        Stream transport,
        NamedPipeServerStream? identityPipe,
        ICallerIdentityProvider identity,
        string machineName,
        SettingsIpcHandler settingsHandler,
        IRpStateProvider state,
        ICompanyKeyTester keyTester,
        ICompanyBreakerControl breaker,
        IUpdatePostponeControl update,
        IRpNotificationSource notifications,
        IRpDiagnostics diagnostics,
        IpcAccessControl access,
        TimeProvider? time = null,
        ILogger? logger = null,
        IAccessAdministration? administration = null)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(identity);
        // The machine name goes into every ChangeActor, so it must not be null, empty or
        // whitespace.
        ArgumentException.ThrowIfNullOrWhiteSpace(machineName);
        ArgumentNullException.ThrowIfNull(settingsHandler);
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(keyTester);
        ArgumentNullException.ThrowIfNull(breaker);
        ArgumentNullException.ThrowIfNull(update);
        ArgumentNullException.ThrowIfNull(notifications);
        ArgumentNullException.ThrowIfNull(diagnostics);
        ArgumentNullException.ThrowIfNull(access);

        _transport = transport;
        _pipe = identityPipe;
        _identity = identity;
        _machineName = machineName;
        _settingsHandler = settingsHandler;
        _state = state;
        _keyTester = keyTester;
        _breaker = breaker;
        _update = update;
        _notifications = notifications;
        _diagnostics = diagnostics;
        _access = access;
        // Without an administration service, a no-op instance stands in, so later code never tests
        // for null.
        _administration = administration ?? NoAccessAdministration.Instance;
        _time = time ?? TimeProvider.System;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>Relayed notifications still waiting in the outbound queue.</summary>
    internal int QueuedPushes => _pushQueue.Reader.Count;

    /// <summary>
    /// Runs the connection's read/dispatch loop until cancellation, clean peer EOF, the idle
    /// deadline, or the refuse-and-close path. The caller owns the transport's lifetime.
    /// </summary>
    public async Task HandleAsync(CancellationToken cancellationToken)
    {
        // From registration until the first complete frame, the accept's reaper owns this
        // connection (the admission wait can legitimately outlast the idle deadline);
        // admission hands ownership to the handler.
        _pending = _access.EnterPending(CloseFromOutside);
        while (!cancellationToken.IsCancellationRequested)
        {
            // Before admission the first frame must arrive within 10 s; afterwards each frame gets
            // 5 minutes. A fresh source is created every iteration, so the window restarts with
            // each frame.
            var deadline = _admitted ? IdleTimeout : FirstFrameTimeout;
            using var idle = new CancellationTokenSource(deadline, _time);
            // The read ends on whichever comes first: caller shutdown, the idle deadline, or the
            // closing token (write deadline or CloseFromOutside).
            using var read = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, idle.Token, _closing.Token);
            byte[]? bytes;
            try
            {
                bytes = await IpcFraming.ReadFrameAsync(_transport, read.Token).ConfigureAwait(false);
            }
            catch (IpcFrameTooLargeException)
            {
                // Refuse-and-close: no response - the request id is inside the refused frame -
                // and no resynchronization.
                break;
            }
            catch (EndOfStreamException)
            {
                break; // peer closed cleanly mid-read.
            }
            catch (IOException)
            {
                // A broken connection ends this handler.
                break;
            }
            catch (OperationCanceledException)
            {
                // The idle line is logged only when the idle source alone fired. Shutdown and
                // teardown also land in this catch but are not reported as idle.
                if (idle.IsCancellationRequested && !cancellationToken.IsCancellationRequested
                    && !_closing.IsCancellationRequested)
                {
                    LogIdleClosed(logger: _logger, seconds: deadline.TotalSeconds);
                }

                // All cancellation causes end the loop in the same way; only the logging differs.
                break; // connection-wide shutdown, idle disconnect, or closing-token teardown.
            }

            if (bytes is null)
            {
                // A null frame ends the loop without any response, like a clean end of stream.
                break;
            }

            if (!_admitted)
            {
                // The pending reaper ref is dropped before admission is attempted, so it is
                // released whether the admission succeeds or is refused.
                _pending?.Dispose(); // the window ends with its first frame either way
                _pending = null;

                // An admitted first frame is not consumed by admission. It falls through and is
                // dispatched like any later frame.
                if (!await AdmitAsync(bytes, cancellationToken).ConfigureAwait(false))
                {
                    break;
                }
            }

            // Only an IOException raised while the closing token is set ends the loop quietly. Any
            // other handler failure escapes HandleAsync.
            try
            {
                await HandleFrameAsync(bytes, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException) when (_closing.IsCancellationRequested)
            {
                // A write closed by the deadline or the closing token was already logged; end
                // the handler. Other failures propagate to the caller.
                break;
            }
        }
    }

    private async Task HandleFrameAsync(byte[] bytes, CancellationToken cancellationToken)
    {
        // A malformed frame (or one whose body isn't a valid envelope) is answered with
        // ipc_malformed_request, echoing the request id when one can be recovered.
        IpcFrameEnvelope envelope;
        try
        {
            envelope = IpcJson.DeserializeEnvelope(bytes);
        }
        catch (JsonException)
        {
            // The id is recovered from the raw bytes, so even an envelope that fails to
            // deserialize is answered under the client's request id when "body.requestId" is a
            // string.
            await SendErrorAsync(TryExtractRequestId(bytes), "ipc_malformed_request",
                "The frame is not a valid request envelope.", cancellationToken).ConfigureAwait(false);
            return;
        }

        if (!string.Equals(envelope.Kind, "request", StringComparison.Ordinal))
        {
            await SendErrorAsync(TryExtractRequestId(bytes), "ipc_malformed_request",
                "Only 'request' frames are accepted from a client.", cancellationToken).ConfigureAwait(false);
            return;
        }

        IpcRequestFrame request;
        try
        {
            // A JSON null body is turned into a JsonException so it takes the same
            // malformed-request answer as a body of the wrong shape.
            request = JsonSerializer.Deserialize(envelope.Body, IpcJsonContext.Default.IpcRequestFrame)
                ?? throw new JsonException("A request frame deserialized to null.");
        }
        catch (JsonException)
        {
            await SendErrorAsync(TryExtractRequestId(bytes), "ipc_malformed_request",
                "The request body does not match the expected shape.", cancellationToken).ConfigureAwait(false);
            return;
        }

        // The version check runs after the body parsed, so the mismatch answer can echo the parsed
        // request id.
        if (request.IpcVersion != 1)
        {
            await SendErrorAsync(request.RequestId, "ipc_version_mismatch",
                "This service speaks ipcVersion 1.", cancellationToken).ConfigureAwait(false);
            return;
        }

        await DispatchAsync(request, cancellationToken).ConfigureAwait(false);
    }

    // The caller identity for OPERATION attribution (proposedBy/confirmedBy) - always the pipe
    // peer. Dispatch passes CallerAsync instead, which adds whether the caller may manage this
    // installation.
    private ChangeActor Caller()
    {
        var principal = _principal;
        if (principal is null)
        {
            // This message fits the closed-code shape, so CodeOf echoes
            // "caller_identity_unavailable" to the client rather than collapsing it to
            // ipc_internal_error.
            throw new InvalidOperationException("caller_identity_unavailable");
        }

        var account = principal.AccountName;
        var sid = principal.UserSid;
        return new ChangeActor(account, _machineName, sid);
    }

    // Caller(), plus whether the caller holds ManageInstallation locally.
    private async ValueTask<ChangeActor> CallerAsync(CancellationToken cancellationToken)
    {
        var caller = Caller();
        var capabilities = await CapabilitiesAsync(cancellationToken).ConfigureAwait(false);
        // The record copy keeps account, machine and SID from Caller() and adds only the
        // ManageInstallation flag from the current policy evaluation.
        return caller with { ManagesInstallation = capabilities.ManageInstallation };
    }

    // -- access control -------------------------------------------------------------------------

    /// <summary>
    /// Admits the connection on its first frame, BEFORE any response: reads the OS caller
    /// identity once (best-effort), claims one connection-cap slot, and - on refusal - records a
    /// ConnectionCap refusal, answers the frame's request id with <c>ipc_busy</c>, and returns
    /// false (the caller closes the connection). Identity-read failures are not refusals:
    /// an unreadable identity degrades the connection to read-only, logged.
    /// </summary>
    private async Task<bool> AdmitAsync(byte[] firstFrame, CancellationToken cancellationToken)
    {
        // Identity is read once per connection. A null principal keeps the connection open but
        // makes Caller() throw for every operation that needs attribution.
        _principal = ReadPrincipal();

        // A null slot is the refusal signal. CloseFromOutside lets the access control end this
        // connection later without going through the read loop.
        _admission = _access.TryAdmit(_principal, CloseFromOutside);
        if (_admission is null)
        {
            LogConnectionCapRefused(logger: _logger, max: 4);

            // The refusal is audited before the ipc_busy answer, so a client that has already gone
            // still leaves a record.
            await _access.Audit.RecordRefusalAsync(
                _principal, ConnectionAuditMessage, ConnectionCapRule, "ipc_busy", null, cancellationToken).ConfigureAwait(false);

            try
            {
                await SendErrorAsync(TryExtractRequestId(firstFrame), "ipc_busy",
                    "Too many connections from this user.", cancellationToken).ConfigureAwait(false);
            }
            catch (IOException)
            {
                // The client may already be gone - the refusal is recorded either way.
            }

            return false;
        }

        _admitted = true;
        return true;
    }

    private CallerPrincipal? ReadPrincipal()
    {
        // Anonymous-pipe transports (protocol tests) have no OS identity: no caller identity.
        if (_pipe is null)
        {
            return null;
        }

        try
        {
            return _identity.GetCallerPrincipal(_pipe);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            LogIdentityUnreadable(_logger, ex.GetType().Name, ex.InnerException?.GetType().Name ?? "-");
            return null;
        }
    }

    private void CloseFromOutside()
    {
        try
        {
            // CloseFromOutside can run after DisposeAsync has disposed the source; that case is
            // swallowed.
            _closing.Cancel(); // observed at the next read/write
        }
        catch (ObjectDisposedException)
        {
            // The connection already ended; nothing left to cancel.
        }
    }

    /// <summary>
    /// Records a refusal in the authorization audit log and answers the request with
    /// <paramref name="code"/>; the connection stays open. Always returns false.
    /// </summary>
    private async Task<bool> RefuseAsync(
        IpcRequestFrame request, string rule, string code, string? companyId, CancellationToken cancellationToken)
    {
        await _access.Audit.RecordRefusalAsync(
            _principal, request.Message, rule, code, companyId, cancellationToken).ConfigureAwait(false);

        await SendErrorAsync(request.RequestId, code,
            "The request was refused.", cancellationToken).ConfigureAwait(false);
        return false;
    }

    // The company a request is routed to: its payload's companyId, null when absent.
    private static string? PayloadCompanyId(IpcRequestFrame request) => PayloadString(request, "companyId");

    // A string property of the request payload, null when the payload, the property, or its
    // string value is absent.
    private static string? PayloadString(IpcRequestFrame request, string name)
        => request.Payload is { ValueKind: JsonValueKind.Object } payload
            && payload.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.String
                ? property.GetString()
                : null;

    private ValueTask<CallerCapabilities> CapabilitiesAsync(CancellationToken cancellationToken)
        => _access.Policy.EvaluateAsync(_principal, cancellationToken);

    // Closed error-code shape: a lowercase snake_case code of at most 64 characters.
    [System.Text.RegularExpressions.GeneratedRegex("^[a-z][a-z0-9_]{0,63}\\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex ClosedCode();

    internal static RunConnectionCheckResult FilterConnectionCheck(
        RunConnectionCheckResult result, Func<string, bool> viewsCompany)
    {
        var items = new List<ConnectionCheckItem>(result.Items.Count);
        // The output follows the fixed order of ConnectionCheckCodes.All, not the order of
        // result.Items. A known code with no rows at all produces no row.
        foreach (var code in ConnectionCheckCodes.All)
        {
            var rows = result.Items.Where(i => i.Code == code).ToList();
            var visible = rows.Where(i => i.CompanyId is null || viewsCompany(i.CompanyId)).ToList();
            // If a code has, say, two rows and both are for companies the caller cannot view, they
            // are replaced by a single Skipped row with "company_none".
            if (visible.Count == 0 && rows.Count > 0)
            {
                // The code ran, but every row is a company this caller may not see: a synthetic
                // generic skip keeps the fixed code order without leaking on which companies ran.
                visible.Add(new ConnectionCheckItem(
                    code, ConnectionCheckStatus.Skipped, null, "company_none", null));
            }

            items.AddRange(visible);
        }

        // Rows with unknown codes ride through only when they name no company.
        items.AddRange(result.Items.Where(i =>
            !ConnectionCheckCodes.All.Contains(i.Code, StringComparer.Ordinal) && i.CompanyId is null));
        return new RunConnectionCheckResult(items);
    }

    /// <summary>Matches the table's fixed codes; anything else - notably a library exception's
    /// message - collapses to a generic code on the response and log line alike.</summary>
    internal static string CodeOf(Exception ex)
    {
        // InvalidOperationException("caller_identity_unavailable") is echoed as is. "Sequence
        // contains no elements" has uppercase letters and spaces, so it becomes
        // ipc_internal_error, and so does any code longer than 64 characters. The \z anchor also
        // rejects a trailing newline that $ would accept.
        if (ex is InvalidOperationException && ClosedCode().IsMatch(ex.Message))
        {
            return ex.Message;
        }

        return "ipc_internal_error";
    }

    /// <summary>Echoes a message name only when it is one of the constants declared in
    /// <see cref="IpcMessages"/> (reflection-based, so a constant added there is echoed
    /// automatically); anything else becomes <c>unknown</c>.</summary>
    private static string KnownMessage(string message)
        => typeof(IpcMessages).GetFields()
            .Any(f => f.IsLiteral && string.Equals(f.GetRawConstantValue() as string, message, StringComparison.Ordinal))
                ? message
                : "unknown";

    /// <summary>Handler-exception log line: exception TYPE names and the cause's HResult - the
    /// exception MESSAGE is deliberately never formatted, so credential-bearing exception text
    /// cannot reach a log on this path.</summary>
    [LoggerMessage(EventId = 7003, Level = LogLevel.Error,
        Message = "IPC request {Message} failed with {ExceptionType} (cause {CauseType} 0x{CauseHResult:X8}); answered {Code}")]
    private static partial void LogRequestFailed(ILogger logger, string message, string exceptionType, string causeType, int causeHResult, string code);

    /// <summary>Idle-deadline line: seconds only - nothing a client sent is formatted.</summary>
    [LoggerMessage(EventId = 7004, Level = LogLevel.Information,
        Message = "IPC connection closed after {Seconds} s without a request frame")]
    private static partial void LogIdleClosed(ILogger logger, double seconds);

    /// <summary>Write-deadline line: which frame kind (response/notification) wedged a client -
    /// the per-connection deadline on stalled writes described above the class.</summary>
    [LoggerMessage(EventId = 7005, Level = LogLevel.Warning,
        Message = "IPC connection closed: a {Kind} frame was not taken by the client within {Seconds} s")]
    private static partial void LogWriteDeadlineClosed(ILogger logger, string kind, double seconds);

    /// <summary>Unreadable caller identity: type names only -
    /// exception messages are never formatted on the protocol path.</summary>
    [LoggerMessage(EventId = 7006, Level = LogLevel.Warning,
        Message = "IPC caller identity could not be read ({ExceptionType}, cause {CauseType}); the connection may only read")]
    private static partial void LogIdentityUnreadable(ILogger logger, string exceptionType, string causeType);

    /// <summary>Connection-cap refusal line: the configured ceiling - never PID-derived text.</summary>
    [LoggerMessage(EventId = 7007, Level = LogLevel.Warning,
        Message = "IPC connection refused: the caller already holds {Max} connections")]
    private static partial void LogConnectionCapRefused(ILogger logger, int max);

    /// <summary>Sensitive-message audit failure: the message is NEVER performed
    /// or answered - nothing in this message is body-derived.</summary>
    [LoggerMessage(EventId = 7008, Level = LogLevel.Error,
        Message = "IPC request {Message} not performed: its authorization audit record could not be written ({ExceptionType})")]
    private static partial void LogAuditFailed(ILogger logger, string message, string exceptionType);

    private async Task HandleSubscribeAsync(string requestId, CancellationToken cancellationToken)
    {
        var capabilities = await CapabilitiesAsync(cancellationToken).ConfigureAwait(false);

        // The response is written before any queued notification is delivered, so a replayed,
        // queued, or future notification cannot precede it: the relay only enqueues, and the
        // pump starts after the response and the replay.
        var firstSubscribe = !_subscribed;
        if (firstSubscribe)
        {
            _subscribed = true;
            _access.MarkSubscribed(_admission);
            // TryWrite on a DropOldest bounded channel always succeeds while the channel is open.
            // When 256 notifications are already queued, the oldest one is discarded and the
            // publisher never waits.
            _pushSubscription = (_, notification) => _pushQueue.Writer.TryWrite(notification);
            _notifications.NotificationRaised += _pushSubscription;
        }

        // The list starts empty so the finally block still has a replay set to hand the pump when
        // the snapshot or the response write throws.
        var replay = new List<IpcNotification>();
        try
        {
            // The replay is filtered once, with the capabilities evaluated when the subscribe
            // began. The pump re-evaluates capabilities for each later notification.
            replay = _notifications.GetReplaySnapshot()
                .Where(n => capabilities.SeesNotification(n.CompanyId))
                .ToList();
            await ReplyAsync(requestId, new SubscribeResult(true, replay.Count), IpcJsonContext.Default.SubscribeResult, cancellationToken).ConfigureAwait(false);

            foreach (var notification in replay)
            {
                await SendNotificationAsync(notification, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // Start the pump only once the response and replay have been written.
            if (firstSubscribe)
            {
                // The pump is started even when the response or replay write failed. It runs on
                // the connection-wide token and is awaited only by DisposeAsync.
                _pushPump = PumpPushesAsync(replay, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Single consumer of the outbound queue: skips notifications the replay already sent, then
    /// applies the same visibility predicate the replay snapshot used, re-evaluated against the
    /// caller's current capabilities so a revoked company never crosses. Ends when the token is
    /// cancelled or DisposeAsync completes the queue.
    /// </summary>
    private async Task PumpPushesAsync(IEnumerable<IpcNotification> replayed, CancellationToken cancellationToken)
    {
        // Replayed notifications were already sent; skip them if they also reach the queue.
        var alreadySent = new HashSet<IpcNotification>(replayed, ReferenceEqualityComparer.Instance);
        try
        {
            await foreach (var notification in _pushQueue.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                // Remove means each replayed instance suppresses at most one queued copy, and the
                // set shrinks as matches arrive.
                if (alreadySent.Remove(notification))
                {
                    continue;
                }

                // Notifications without a company always cross. Otherwise capabilities are looked
                // up again for every item, so a revocation takes effect from the next queued
                // notification.
                if (notification.CompanyId is null || (await CapabilitiesAsync(cancellationToken).ConfigureAwait(false))
                    .SeesNotification(notification.CompanyId))
                {
                    await SendNotificationAsync(notification, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Connection closing.
        }
        catch (IOException)
        {
            // The pipe broke mid-write; the connection is already ending.
        }
    }

    private async Task SendNotificationAsync(IpcNotification notification, CancellationToken cancellationToken)
    {
        var data = IpcJson.Pack(notification, IpcJsonContext.Default.IpcNotification);
        var notificationFrameElement = IpcJson.Pack(
            new IpcNotificationFrame { Data = data }, IpcJsonContext.Default.IpcNotificationFrame);
        var envelope = new IpcFrameEnvelope { Kind = "notification", Body = notificationFrameElement };
        await WriteAsync(envelope, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Packs a successful result into a response frame envelope (every reply goes through here)
    /// and writes it.
    /// </summary>
    private async Task ReplyAsync<T>(string requestId, T result, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo, CancellationToken cancellationToken)
    {
        var responseFrameElement = IpcJson.Pack(
            new IpcResponseFrame { RequestId = requestId, Ok = true, Result = IpcJson.Pack(result, typeInfo) },
            IpcJsonContext.Default.IpcResponseFrame);
        var envelope = new IpcFrameEnvelope { Kind = "response", Body = responseFrameElement };
        await WriteAsync(envelope, cancellationToken).ConfigureAwait(false);
    }

    private async Task SendErrorAsync(string requestId, string code, string message, CancellationToken cancellationToken)
    {
        var errorFrameElement = IpcJson.Pack(
            new IpcResponseFrame { RequestId = requestId, Ok = false, Error = new IpcErrorPayload(code, message) },
            IpcJsonContext.Default.IpcResponseFrame);
        var envelope = new IpcFrameEnvelope { Kind = "response", Body = errorFrameElement };
        await WriteAsync(envelope, cancellationToken).ConfigureAwait(false);
    }

    private async Task WriteAsync(IpcFrameEnvelope envelope, CancellationToken cancellationToken)
    {
        var bytes = IpcJson.SerializeEnvelope(envelope);
        // After teardown, writes fail fast with the same code instead of queuing behind the lock.
        if (_closing.IsCancellationRequested)
        {
            throw new IOException(WriteDeadlineCode);
        }

        // One deadline covers both the wait for the write lock and the write itself. If another
        // write holds the lock for 25 s, this write has only 5 s left before the connection is
        // declared wedged.
        using var deadline = new CancellationTokenSource(WriteDeadline, _time);
        using var write = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token, _closing.Token);
        try
        {
            await _writeLock.WaitAsync(write.Token).ConfigureAwait(false);
            try
            {
                await IpcFraming.WriteFrameAsync(_transport, bytes, write.Token).ConfigureAwait(false);
            }
            finally
            {
                // Release sits inside the try that follows a successful WaitAsync. A wait
                // cancelled before acquiring the lock therefore never releases a slot it does not
                // hold.
                _writeLock.Release();
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException
            && !cancellationToken.IsCancellationRequested
            && (deadline.IsCancellationRequested || _closing.IsCancellationRequested))
        {
            // The peer stalled (or close won the race): tear the connection down, once - a second
            // cancellation must not cancel the close again or log it twice.
            if (Interlocked.Exchange(ref _closed, 1) == 0)
            {
                LogWriteDeadlineClosed(_logger, envelope.Kind, WriteDeadline.TotalSeconds);
                await _closing.CancelAsync().ConfigureAwait(false);
            }

            // Any failure is rethrown as IOException while the closing token is set. This lets the
            // IOException filter in HandleAsync and the pump end quietly instead of propagating.
            throw new IOException(WriteDeadlineCode, ex);
        }
    }

    private static T Unpack<T>(IpcRequestFrame request, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo)
        => request.Payload is { } payload
            ? IpcJson.Unpack(payload, typeInfo)
            : throw new JsonException($"{request.Message} requires a payload.");

    private static string TryExtractRequestId(byte[] rawBytes)
    {
        try
        {
            // This is a second, independent parse used only to find an id. It yields an empty
            // string whenever the root, "body" or "requestId" is missing or not of the expected
            // kind.
            using var doc = JsonDocument.Parse(rawBytes);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("body", out var bodyProp)
                && bodyProp.ValueKind == JsonValueKind.Object
                && bodyProp.TryGetProperty("requestId", out var ridProp)
                && ridProp.ValueKind == JsonValueKind.String)
            {
                return ridProp.GetString() ?? string.Empty;
            }
        }
        catch (JsonException)
        {
            // Not even valid JSON; nothing to echo.
        }

        return string.Empty;
    }

    public async ValueTask DisposeAsync()
    {
        // Pending ref before slot; both first, before the pipe they guard is disposed by the
        // accept.
        _pending?.Dispose();
        _admission?.Dispose();

        if (_pushSubscription is not null)
        {
            // Detaching from the source stops further relays into a queue that is about to be
            // completed.
            _notifications.NotificationRaised -= _pushSubscription;
        }

        // Completing the queue ends the pump's ReadAllAsync. The pump is awaited before the lock
        // and closing source are disposed, so no pending write touches a disposed object.
        _pushQueue.Writer.TryComplete();
        if (_pushPump is not null)
        {
            try
            {
                await _pushPump.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Closing token cancelled the pump; expected.
            }
        }

        // Disposed last, after every path that could still wait on the lock or cancel the source
        // has finished.
        _writeLock.Dispose();
        _closing.Dispose();
    }
}
