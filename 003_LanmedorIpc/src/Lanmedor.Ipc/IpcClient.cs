/*
 * Connects to a local named-pipe service, sends request frames tagged with a fresh id, and waits
 * for the response carrying the same id. A single background read loop routes each incoming
 * response to its waiting caller through a lock-guarded pending map. It puts responses that no one
 * is waiting for on an internal channel and pushes notifications to a public channel. One
 * semaphore serializes every write so that frames never interleave on the pipe. Closing runs once,
 * through a lazy task: it cancels the loop, waits for it and disposes the pipe. When the loop
 * exits, both channels complete and every still-pending request fails with IOException.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Channels;

namespace Lanmedor.Ipc;

/// <summary>
/// Created only through ConnectAsync. Explicit interface members forward IAdminBootstrapClient
/// calls to the matching public wrappers.
/// </summary>
public sealed class IpcClient : IAsyncDisposable, IAdminBootstrapClient
{
    /// <summary>
    /// At Identification level the server can read the client's identity and privileges but cannot
    /// act as the client.
    /// </summary>
    public const TokenImpersonationLevel ClientImpersonationLevel = TokenImpersonationLevel.Identification;
    private readonly NamedPipeClientStream _pipe;
    private readonly TimeProvider _time;
    /// <summary>
    /// The first read of Value starts CloseCoreAsync and every later read returns that same task,
    /// so closing happens once. IsValueCreated doubles as the "closing has begun" flag.
    /// </summary>
    private readonly Lazy<Task> _close;
    /// <summary>
    /// Every write path takes this lock, so concurrent senders never interleave bytes inside a
    /// frame.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Maps request id to its waiter. SendRawAsync adds entries, and the read loop removes one when
    /// its response arrives. Forget removes an entry when its send fails, and FailAllPending
    /// empties the map when the loop ends.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<IpcResponseFrame>> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _pending, which callers and the read loop touch from different threads.
    /// </summary>
    private readonly Lock _pendingGate = new();
    /// <summary>
    /// Unbounded, so the read loop's TryWrite never fails for lack of room; it fails only after the
    /// channel completes.
    /// </summary>
    private readonly Channel<IpcNotification> _notifications = Channel.CreateUnbounded<IpcNotification>();
    /// <summary>
    /// Holds responses whose id has no waiter, for example one that arrives after its caller timed
    /// out and was forgotten.
    /// </summary>
    private readonly Channel<IpcResponseFrame> _unmatched = Channel.CreateUnbounded<IpcResponseFrame>();
    /// <summary>
    /// Cancelled only by CloseCoreAsync to stop ReadLoopAsync.
    /// </summary>
    private readonly CancellationTokenSource _readLoopStopping = new();
    /// <summary>
    /// Assigned by ConnectAsync right after construction; until then IsClosed reports true.
    /// </summary>
    private Task? _readLoop;
    /// <summary>
    /// 0 or 1, swapped atomically so the semaphore and token source are disposed once even if
    /// DisposeAsync runs twice.
    /// </summary>
    private int _disposed;

    // A bounded request/response interaction gets 30s. System.TimeSpan, not a number of milliseconds:
    // converting to milliseconds is the call site, once, where it is needed.
    public static readonly TimeSpan DefaultRequestDeadline = TimeSpan.FromSeconds(30);

    // These two checks can legitimately exceed the bounded-interaction deadline, so they get 240s.
    public static readonly TimeSpan TestCompanyKeyDeadline = TimeSpan.FromSeconds(240);
    /// <summary>
    /// Refers to the same value, so changing the TestCompanyKey deadline also changes this one.
    /// </summary>
    public static readonly TimeSpan RunConnectionCheckDeadline = TestCompanyKeyDeadline;

    private IpcClient(NamedPipeClientStream pipe, TimeProvider time)
    {
        _pipe = pipe;
        _time = time;
        // Nothing starts here; closing begins only when CloseAsync first reads Value.
        _close = new Lazy<Task>(CloseCoreAsync);
    }

    /// <summary>
    /// Uses the system clock for request deadlines.
    /// </summary>
    public static Task<IpcClient> ConnectAsync(string pipeName, TimeSpan timeout, CancellationToken cancellationToken)
        => ConnectAsync(pipeName, timeout, TimeProvider.System, cancellationToken);

    /// <summary>
    /// The timeout is cast to whole milliseconds, so 1.5 s becomes 1500 and any fraction of a
    /// millisecond is dropped. The TimeProvider given here drives the per-request deadlines.
    /// </summary>
    public static async Task<IpcClient> ConnectAsync(string pipeName, TimeSpan timeout, TimeProvider timeProvider, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        ArgumentNullException.ThrowIfNull(timeProvider);

        var pipe = CreateClientStream(pipeName);
        try
        {
            // NamedPipeClientStream.ConnectAsync(timeoutMilliseconds) has no TimeSpan overload, so the
            // conversion at this one call is unavoidable -> the one permitted site.
            await pipe.ConnectAsync((int)timeout.TotalMilliseconds, cancellationToken).ConfigureAwait(false); // ALLOW_ROUND_TRIP_TOTAL_MILLISECONDS
        }
        catch
        {
            // On a failed or cancelled connect, the unconnected pipe is disposed before rethrowing
            // and no client is ever built.
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        var client = new IpcClient(pipe, timeProvider);
        // The loop starts before the client is returned, so responses and notifications are read
        // from the first moment.
        client._readLoop = client.ReadLoopAsync(client._readLoopStopping.Token);
        return client;
    }

    /// <summary>
    /// "." targets the local machine. The Asynchronous option lets the read loop and writers use
    /// true async I/O.
    /// </summary>
    public static NamedPipeClientStream CreateClientStream(string pipeName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);

        return new NamedPipeClientStream(
            serverName: ".",
            pipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous,
            ClientImpersonationLevel);
    }

    /// <summary>
    /// Accepts a verdict only when it is Trusted with no RefusalCode. Any other verdict, and any
    /// exception except OutOfMemoryException, becomes Untrusted. The pipe stays open either way.
    /// </summary>
    public PipeServerVerdict VerifyServer(IPipeServerVerifier verifier)
    {
        ArgumentNullException.ThrowIfNull(verifier);

        try
        {
            var verdict = verifier.Verify(_pipe);
            return verdict is { Trusted: true, RefusalCode: null } ? verdict : PipeServerVerdict.Untrusted;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return PipeServerVerdict.Untrusted;
        }
    }

    /// <summary>
    /// True once closing has begun, or when the read loop is null or finished, as when the server
    /// hangs up.
    /// </summary>
    public bool IsClosed => _close.IsValueCreated || _readLoop is not { IsCompleted: false };

    /// <summary>
    /// The longest a bounded request may wait for its response before raising
    /// <see cref="IpcTimeoutException"/> instead of hanging: a <see cref="DefaultRequestDeadline"/> for every request
    /// but the two diagnostics that may run longer
    /// (<see cref="TestCompanyKeyDeadline"/>, <see cref="RunConnectionCheckDeadline"/>). <see cref="SendRawAsync"/>
    /// applies this, tests can read it. Never a literal, so the two cannot drift apart.
    /// </summary>
    public static TimeSpan DeadlineFor(string message) => message switch
    {
        "TestCompanyKey" => TestCompanyKeyDeadline,
        "RunConnectionCheck" => RunConnectionCheckDeadline,
        _ => DefaultRequestDeadline,
    };

    /// <summary>
    /// Completes when the read loop ends, so a reader draining it sees the stream finish.
    /// </summary>
    public ChannelReader<IpcNotification> Notifications => _notifications.Reader;

    internal ChannelReader<IpcResponseFrame> UnmatchedResponses => _unmatched.Reader;

    /// <summary>
    /// Wrappers without a request send a null payload; the others pack their request with the given
    /// type info first.
    /// </summary>
    public async Task<GetStateResult> GetStateAsync(CancellationToken cancellationToken)
        => await SendTypedAsync("GetState", IpcJsonContext.Default.GetStateResult, cancellationToken).ConfigureAwait(false);

    public async Task<SubscribeResult> SubscribeAsync(CancellationToken cancellationToken)
        => await SendTypedAsync("Subscribe", IpcJsonContext.Default.SubscribeResult, cancellationToken).ConfigureAwait(false);

    public async Task<ProposeChangeResult> ProposeChangeAsync(ProposeChangeRequest request, CancellationToken cancellationToken)
        => await SendTypedAsync(
            "ProposeChange",
            request,
            IpcJsonContext.Default.ProposeChangeRequest,
            IpcJsonContext.Default.ProposeChangeResult,
            cancellationToken).ConfigureAwait(false);

    public async Task<ConfirmChangeResult> ConfirmChangeAsync(ConfirmChangeRequest request, CancellationToken cancellationToken)
        => await SendTypedAsync(
            "ConfirmChange",
            request,
            IpcJsonContext.Default.ConfirmChangeRequest,
            IpcJsonContext.Default.ConfirmChangeResult,
            cancellationToken).ConfigureAwait(false);

    public async Task<CancelChangeResult> CancelChangeAsync(CancelChangeRequest request, CancellationToken cancellationToken)
        => await SendTypedAsync(
            "CancelChange",
            request,
            IpcJsonContext.Default.CancelChangeRequest,
            IpcJsonContext.Default.CancelChangeResult,
            cancellationToken).ConfigureAwait(false);

    public async Task<SetCompanyKeyResult> SetCompanyKeyAsync(SetCompanyKeyRequest request, CancellationToken cancellationToken)
        => await SendTypedAsync(
            "SetCompanyKey",
            request,
            IpcJsonContext.Default.SetCompanyKeyRequest,
            IpcJsonContext.Default.SetCompanyKeyResult,
            cancellationToken).ConfigureAwait(false);

    public async Task<TestCompanyKeyResult> TestCompanyKeyAsync(TestCompanyKeyRequest request, CancellationToken cancellationToken)
        => await SendTypedAsync(
            "TestCompanyKey",
            request,
            IpcJsonContext.Default.TestCompanyKeyRequest,
            IpcJsonContext.Default.TestCompanyKeyResult,
            cancellationToken).ConfigureAwait(false);

    public async Task<ResetBreakerResult> ResetBreakerAsync(ResetBreakerRequest request, CancellationToken cancellationToken)
        => await SendTypedAsync(
            "ResetBreaker",
            request,
            IpcJsonContext.Default.ResetBreakerRequest,
            IpcJsonContext.Default.ResetBreakerResult,
            cancellationToken).ConfigureAwait(false);

    public async Task<PostponeUpdateResult> PostponeUpdateAsync(CancellationToken cancellationToken)
        => await SendTypedAsync("PostponeUpdate", IpcJsonContext.Default.PostponeUpdateResult, cancellationToken).ConfigureAwait(false);

    public async Task<GetChangeLogPageResult> GetChangeLogPageAsync(GetChangeLogPageRequest request, CancellationToken cancellationToken)
        => await SendTypedAsync(
            "GetChangeLogPage",
            request,
            IpcJsonContext.Default.GetChangeLogPageRequest,
            IpcJsonContext.Default.GetChangeLogPageResult,
            cancellationToken).ConfigureAwait(false);

    public async Task<GetSettingsResult> GetSettingsAsync(CancellationToken cancellationToken)
        => await SendTypedAsync("GetSettings", IpcJsonContext.Default.GetSettingsResult, cancellationToken).ConfigureAwait(false);

    public async Task<DiscoverBranchesResult> DiscoverBranchesAsync(DiscoverBranchesRequest request, CancellationToken cancellationToken)
        => await SendTypedAsync(
            "DiscoverBranches",
            request,
            IpcJsonContext.Default.DiscoverBranchesRequest,
            IpcJsonContext.Default.DiscoverBranchesResult,
            cancellationToken).ConfigureAwait(false);

    public async Task<RunConnectionCheckResult> RunConnectionCheckAsync(RunConnectionCheckRequest request, CancellationToken cancellationToken)
        => await SendTypedAsync(
            "RunConnectionCheck",
            request,
            IpcJsonContext.Default.RunConnectionCheckRequest,
            IpcJsonContext.Default.RunConnectionCheckResult,
            cancellationToken).ConfigureAwait(false);

    public async Task<GetCallerCapabilitiesResult> GetCallerCapabilitiesAsync(CancellationToken cancellationToken)
        => await SendTypedAsync("GetCallerCapabilities", IpcJsonContext.Default.GetCallerCapabilitiesResult, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Several proposal messages share ProposeChangeResult as their answer type.
    /// </summary>
    public async Task<ProposeChangeResult> ProposeCompanyChangeAsync(ProposeCompanyChangeRequest request, CancellationToken cancellationToken)
        => await SendTypedAsync(
            "ProposeCompanyChange",
            request,
            IpcJsonContext.Default.ProposeCompanyChangeRequest,
            IpcJsonContext.Default.ProposeChangeResult,
            cancellationToken).ConfigureAwait(false);

    public async Task<GetAdminContactsResult> GetAdminContactsAsync(CancellationToken cancellationToken)
        => await SendTypedAsync("GetAdminContacts", IpcJsonContext.Default.GetAdminContactsResult, cancellationToken).ConfigureAwait(false);

    public async Task<GetAccessPolicyResult> GetAccessPolicyAsync(CancellationToken cancellationToken)
        => await SendTypedAsync("GetAccessPolicy", IpcJsonContext.Default.GetAccessPolicyResult, cancellationToken).ConfigureAwait(false);

    public async Task<ListLocalAccountsResult> ListLocalAccountsAsync(CancellationToken cancellationToken)
        => await SendTypedAsync("ListLocalAccounts", IpcJsonContext.Default.ListLocalAccountsResult, cancellationToken).ConfigureAwait(false);

    public async Task<ProposeChangeResult> ProposeAccessChangeAsync(ProposeAccessChangeRequest request, CancellationToken cancellationToken)
        => await SendTypedAsync(
            "ProposeAccessChange",
            request,
            IpcJsonContext.Default.ProposeAccessChangeRequest,
            IpcJsonContext.Default.ProposeChangeResult,
            cancellationToken).ConfigureAwait(false);

    public async Task<ProposeAdminBootstrapResult> ProposeAdminBootstrapAsync(ProposeAdminBootstrapRequest request, CancellationToken cancellationToken)
        => await SendTypedAsync(
            "ProposeAdminBootstrap",
            request,
            IpcJsonContext.Default.ProposeAdminBootstrapRequest,
            IpcJsonContext.Default.ProposeAdminBootstrapResult,
            cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// These three explicit members only forward to the public wrappers for the bootstrap flow.
    /// </summary>
    Task<ProposeAdminBootstrapResult> IAdminBootstrapClient.ProposeAsync(ProposeAdminBootstrapRequest request, CancellationToken cancellationToken)
        => ProposeAdminBootstrapAsync(request, cancellationToken);

    Task<ConfirmChangeResult> IAdminBootstrapClient.ConfirmAsync(ConfirmChangeRequest request, CancellationToken cancellationToken)
        => ConfirmChangeAsync(request, cancellationToken);

    Task<CancelChangeResult> IAdminBootstrapClient.CancelAsync(CancelChangeRequest request, CancellationToken cancellationToken)
        => CancelChangeAsync(request, cancellationToken);

    public async Task<CheckFolderRightsResult> CheckFolderRightsAsync(CheckFolderRightsRequest request, CancellationToken cancellationToken)
        => await SendTypedAsync(
            "CheckFolderRights",
            request,
            IpcJsonContext.Default.CheckFolderRightsRequest,
            IpcJsonContext.Default.CheckFolderRightsResult,
            cancellationToken).ConfigureAwait(false);

    public async Task<ProposeChangeResult> ProposeFolderRightsFixAsync(ProposeFolderRightsFixRequest request, CancellationToken cancellationToken)
        => await SendTypedAsync(
            "ProposeFolderRightsFix",
            request,
            IpcJsonContext.Default.ProposeFolderRightsFixRequest,
            IpcJsonContext.Default.ProposeChangeResult,
            cancellationToken).ConfigureAwait(false);

    public async Task<ProposeChangeResult> ProposeLeaseTakeoverAsync(ProposeLeaseTakeoverRequest request, CancellationToken cancellationToken)
        => await SendTypedAsync(
            "ProposeLeaseTakeover",
            request,
            IpcJsonContext.Default.ProposeLeaseTakeoverRequest,
            IpcJsonContext.Default.ProposeChangeResult,
            cancellationToken).ConfigureAwait(false);

    public async Task<ProposeChangeResult> ProposeMachineAutostartAsync(ProposeMachineAutostartRequest request, CancellationToken cancellationToken)
        => await SendTypedAsync(
            "ProposeMachineAutostart",
            request,
            IpcJsonContext.Default.ProposeMachineAutostartRequest,
            IpcJsonContext.Default.ProposeChangeResult,
            cancellationToken).ConfigureAwait(false);

    public async Task<ProposeChangeResult> ProposeApplyPendingRootAsync(CancellationToken cancellationToken)
        => await SendTypedAsync(
            "ProposeApplyPendingRoot",
            IpcJsonContext.Default.ProposeChangeResult,
            cancellationToken).ConfigureAwait(false);

    public async Task<GetAuthorizationAuditPageResult> GetAuthorizationAuditPageAsync(GetAuthorizationAuditPageRequest request, CancellationToken cancellationToken)
        => await SendTypedAsync(
            "GetAuthorizationAuditPage",
            request,
            IpcJsonContext.Default.GetAuthorizationAuditPageRequest,
            IpcJsonContext.Default.GetAuthorizationAuditPageResult,
            cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Registers a waiter, writes one framed request envelope under the write lock, and awaits the
    /// response the read loop hands over. It ends with the response, an IpcTimeoutException (which
    /// also closes the connection), the caller's own cancellation, or an IOException when the pipe
    /// closes.
    /// </summary>
    public async Task<IpcResponseFrame> SendRawAsync(string message, JsonElement? payload, int ipcVersion, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        // Fails fast before any id is registered.
        ThrowIfClosed();

        // A bounded request/response interaction has a deadline. This applies to every call that goes
        // through SendRawAsync.
        var deadline = DeadlineFor(message);
        // Because the timer runs on _time, a fake TimeProvider can advance it in tests.
        using var expiry = new CancellationTokenSource(deadline, _time);
        // Fires when either the caller cancels or the deadline passes.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, expiry.Token);

        // The "N" format gives 32 hex digits with no hyphens.
        var requestId = Guid.NewGuid().ToString("N");
        // RunContinuationsAsynchronously: `_pending` is completed from ReadLoopAsync. A TaskCreationOptions
        // of None would run this caller's waiting continuation synchronously inside that read loop.
        var tcs = new TaskCompletionSource<IpcResponseFrame>(TaskCreationOptions.RunContinuationsAsynchronously);

        // The waiter is registered before writing, so a response that arrives at once still finds
        // it instead of landing in the unmatched channel.
        using (_pendingGate.EnterScope())
        {
            _pending[requestId] = tcs;
        }

        try
        {
            // Checked again after registering: if closing ran in between, FailAllPending may
            // already have emptied the map, and this waiter would otherwise sit until the
            // deadline. The IOException thrown here goes to the IOException handler below.
            ThrowIfClosed();
            var body = IpcJson.Pack(
                new IpcRequestFrame
                {
                    IpcVersion = ipcVersion,
                    RequestId = requestId,
                    Message = message,
                    Payload = payload,
                },
                IpcJsonContext.Default.IpcRequestFrame);
            var envelope = new IpcFrameEnvelope
            {
                Kind = "request",
                Body = body,
            };

            var bytes = IpcJson.SerializeEnvelope(envelope);

            // The lock wait also honours the deadline, so a stuck writer cannot hold this call
            // past it.
            await _writeLock.WaitAsync(linked.Token).ConfigureAwait(false);
            try
            {
                await IpcFraming.WriteFrameAsync(_pipe, bytes, linked.Token).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }

            // WaitAsync abandons only the wait on cancel; the waiter itself is removed by Forget
            // below.
            return await tcs.Task.WaitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (expiry.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Reached only when the deadline fired and the caller did not cancel; if both
            // happened, the caller's cancellation path below is taken instead.
            Forget(requestId);

            // After a timeout the pipe may hold a response for the request nobody is waiting on any more,
            // so the connection is closed rather than reused.
            await CloseAsync().ConfigureAwait(false);

            throw new IpcTimeoutException(message, deadline);
        }
        catch (OperationCanceledException)
        {
            // When the caller cancelled, this rethrows with the caller's token. If neither token
            // was cancelled, the original exception propagates unchanged.
            Forget(requestId);
            cancellationToken.ThrowIfCancellationRequested();
            throw;
        }
        catch (ObjectDisposedException) when (IsClosed)
        {
            // A dispose that races with closing is reported as the same "connection is closed"
            // IOException as ThrowIfClosed.
            Forget(requestId);
            throw ClosedException();
        }
        catch (IOException)
        {
            // Covers write failures, the second ThrowIfClosed, and the IOException that
            // FailAllPending sets on the waiter.
            Forget(requestId);
            throw;
        }
    }

    // Writes bytes to the pipe as they are, without framing.
    internal async Task WriteRawBytesAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken)
    {
        // Shares the write lock, so raw bytes never land in the middle of a frame. Nothing is
        // registered, so any reply ends up in UnmatchedResponses.
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _pipe.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
            await _pipe.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Frames the payload but registers no waiter and checks no closed state; any reply goes to
    /// UnmatchedResponses.
    /// </summary>
    internal async Task WriteFrameAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await IpcFraming.WriteFrameAsync(_pipe, payload, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Both typed overloads always send IPC version 1.
    /// </summary>
    private async Task<TResult> SendTypedAsync<TResult>(string message, JsonTypeInfo<TResult> resultTypeInfo, CancellationToken cancellationToken)
    {
        var response = await SendRawAsync(message, payload: null, 1, cancellationToken).ConfigureAwait(false);
        return Unwrap(message, response, resultTypeInfo);
    }

    private async Task<TResult> SendTypedAsync<TRequest, TResult>(
        string message,
        TRequest request,
        JsonTypeInfo<TRequest> requestTypeInfo,
        JsonTypeInfo<TResult> resultTypeInfo,
        CancellationToken cancellationToken)
    {
        // The request is packed before SendRawAsync, so a serialization error throws before any id
        // is registered.
        var payload = IpcJson.Pack(request, requestTypeInfo);
        var response = await SendRawAsync(message, payload, 1, cancellationToken).ConfigureAwait(false);
        return Unwrap(message, response, resultTypeInfo);
    }

    /// <summary>
    /// Example: Ok false with no Error throws IpcRefusedException coded "unknown". Ok true with a
    /// null Result throws InvalidOperationException. Otherwise the result is unpacked into TResult.
    /// </summary>
    private static TResult Unwrap<TResult>(string message, IpcResponseFrame response, JsonTypeInfo<TResult> resultTypeInfo)
    {
        if (!response.Ok)
        {
            // A refusal is a reason the service decided, not a failure of this call; the pipe and
            // the rest of the session's state are unaffected, so the typed wrapper surfaces it rather
            // than reconnecting.
            throw new IpcRefusedException(response.Error ?? new IpcErrorPayload("unknown", "The service refused the request without a reason."));
        }

        if (response.Result is not { } result)
        {
            throw new InvalidOperationException(message + " answered Ok with no result.");
        }

        return IpcJson.Unpack(result, resultTypeInfo);
    }

    /// <summary>
    /// Reads frames until the stream ends, a frame is too large, the token is cancelled, or an
    /// IOException occurs. Every exit, including any other exception, runs the finally block.
    /// </summary>
    private async Task ReadLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                byte[]? payload;
                try
                {
                    payload = await IpcFraming.ReadFrameAsync(_pipe, cancellationToken).ConfigureAwait(false);
                }
                catch (IpcFrameTooLargeException)
                {
                    // An oversized frame ends reading for good instead of skipping to the next
                    // frame.
                    break;
                }

                // A null payload is treated as end of stream.
                if (payload is null)
                {
                    break;
                }

                IpcFrameEnvelope envelope;
                try
                {
                    envelope = IpcJson.DeserializeEnvelope(payload);
                }
                catch (JsonException)
                {
                    // An envelope that is not valid JSON is dropped and reading continues with the
                    // next frame.
                    continue;
                }

                // Kinds are compared ordinally; any kind other than "response" or "notification"
                // is ignored.
                if (string.Equals(envelope.Kind, "response", StringComparison.Ordinal))
                {
                    var response = JsonSerializer.Deserialize(envelope.Body, IpcJsonContext.Default.IpcResponseFrame);
                    if (response is null)
                    {
                        continue;
                    }

                    TaskCompletionSource<IpcResponseFrame>? tcs;
                    using (_pendingGate.EnterScope())
                    {
                        // Removing under the lock hands each waiter out at most once. A second
                        // response with the same id finds nothing and goes to the unmatched
                        // channel.
                        _pending.Remove(response.RequestId, out tcs);
                    }

                    if (tcs is null)
                    {
                        _unmatched.Writer.TryWrite(response);
                    }
                    else
                    {
                        // RunContinuationsAsynchronously makes the caller resume on another
                        // thread, so this loop is not held up by the caller's work.
                        tcs.TrySetResult(response);
                    }
                }
                else if (string.Equals(envelope.Kind, "notification", StringComparison.Ordinal))
                {
                    // Notifications are unwrapped twice, first the frame and then its Data; a null
                    // at either step drops the notification.
                    var notificationFrame = JsonSerializer.Deserialize(envelope.Body, IpcJsonContext.Default.IpcNotificationFrame);
                    var notification = notificationFrame is null
                        ? null
                        : JsonSerializer.Deserialize(notificationFrame.Data, IpcJsonContext.Default.IpcNotification);
                    if (notification is not null)
                    {
                        _notifications.Writer.TryWrite(notification);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException)
        {
        }
        finally
        {
            // Completing the channels ends readers' enumerations. Failing pending waiters means
            // callers get an IOException at once rather than waiting out their deadline.
            _notifications.Writer.TryComplete();
            _unmatched.Writer.TryComplete();
            FailAllPending();
        }
    }

    /// <summary>
    /// Removing an id that is already gone does nothing.
    /// </summary>
    private void Forget(string requestId)
    {
        using (_pendingGate.EnterScope())
        {
            _pending.Remove(requestId);
        }
    }

    private void ThrowIfClosed()
    {
        if (IsClosed)
        {
            throw ClosedException();
        }
    }

    private static IOException ClosedException()
        => new("The IPC connection is closed; connect again.");

    /// <summary>
    /// Every caller gets the one shared close task, so repeated or concurrent closes do the work
    /// once.
    /// </summary>
    private Task CloseAsync() => _close.Value;

    private async Task CloseCoreAsync()
    {
        // Cancelled first so the loop can exit; the pipe is disposed only after the loop has
        // finished reading from it.
        await _readLoopStopping.CancelAsync().ConfigureAwait(false);
        if (_readLoop is not null)
        {
            try
            {
                await _readLoop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        // Disposing the pipe here also makes later writes fail, which SendRawAsync reports as a
        // closed connection.
        await _pipe.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Takes a snapshot and clears the map under the lock, then completes the waiters outside it so
    /// the lock is held briefly.
    /// </summary>
    private void FailAllPending()
    {
        List<TaskCompletionSource<IpcResponseFrame>> pending;
        using (_pendingGate.EnterScope())
        {
            pending = _pending.Values.ToList();
            _pending.Clear();
        }

        foreach (var tcs in pending)
        {
            // One exception type: a caller must be able to tell a hung-up pipe (reconnect and retry) from
            // a service refusal (act on the reason) without special-casing which one it happens to get.
            tcs.TrySetException(new IOException("The IPC connection closed before a response arrived."));
        }
    }

    /// <summary>
    /// Closes first, which is idempotent, then disposes the semaphore and token source exactly
    /// once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await CloseAsync().ConfigureAwait(false);

        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _writeLock.Dispose();
        _readLoopStopping.Dispose();
    }
}

/// <summary>
/// For a 30 s deadline on GetState, the message reads "GetState got no response within 30 s."
/// </summary>
public sealed class IpcTimeoutException : TimeoutException
{
    public IpcTimeoutException(string message, TimeSpan deadline)
        : base($"{message} got no response within {deadline.TotalSeconds} s.")
    {
        Code = IpcErrorCodes.Timeout;
        RequestMessage = message;
        Deadline = deadline;
    }

    public string Code { get; }

    public string RequestMessage { get; }

    // A TimeSpan, not a Value/Unit pair: the knob this was picked from is itself a TimeSpan (see
    // IpcClient.DefaultRequestDeadline).
    public TimeSpan Deadline { get; }
}

/// <summary>
/// The message is "code: message", for example the fallback "unknown: The service refused the
/// request without a reason."
/// </summary>
public sealed class IpcRefusedException : Exception
{
    public IpcRefusedException(IpcErrorPayload error)
        : base($"{error.Code}: {error.Message}")
    {
        Error = error;
    }

    public IpcErrorPayload Error { get; }
}
