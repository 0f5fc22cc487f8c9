/*
 * Calls the RP server's HTTP API, one public method per endpoint, each building its request and a
 * body reader and handing both to SendAsync. SendAsync takes one unit from the caller's key
 * budget, waits on the pacer shared through ApiRateState, sends under a header timer, records the
 * server Date, works out Retry-After, and reads either the success body through the given reader
 * or the error body as ErrorBody. Json, Select and Download build the readers; all of them go
 * through CopyAsync and ReadIdleAsync, which bound each body's size and idle time. A call that
 * gets no answer ends as a TransportFailure chosen by FailureOf.
 */
using System.Buffers;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Lanmedor.Api.Limits;
using Lanmedor.Api.Transport;
using Lanmedor.Api.Wire;
using Lanmedor.Contracts.Update;
using Lanmedor.Core.Errors;

namespace Lanmedor.Api;

/// <summary>
/// The HTTP client of the RP server's <c>/rp/v1</c> surface. Every call spends the key's budget
/// (a spent budget answers locally and sends nothing), then waits for the installation's pacer,
/// sends with the key as a bearer token under the header and body-idle timeouts, and returns the
/// answer classified by <see cref="ErrorClassifier"/>; it throws only on cancellation. Every
/// answer's <c>Date</c> is recorded, and a 429/503 with Retry-After pauses the whole installation.
/// </summary>
public sealed partial class RpApiClient : IDisposable
{
    private const string Root = "rp/v1/";
    /// <summary>
    /// Largest JSON body read into memory, 4 MiB; a larger one ends as too_large.
    /// </summary>
    private const int MaxJsonBytes = 4 * 1024 * 1024;
    private const int CopyChunk = 81_920;
    /// <summary>
    /// A refusal with this code sets IsNotServed and never pauses the installation, even as a 429
    /// or 503 with Retry-After.
    /// </summary>
    private const string NotServedCode = "not_served";
    private const string TooLargeCode = "too_large";
    private const string UnexpectedResponseCode = "unexpected_response";
    /// <summary>
    /// Code of the result SendAsync builds itself when the key's budget is spent.
    /// </summary>
    private const string LocalThrottleCode = "rate_limited";

    private readonly RpApiOptions _options;
    private readonly ApiRateState _rate;
    private readonly TimeProvider _time;
    private readonly HttpClient _http;
    /// <summary>
    /// Written by concurrent calls through Volatile.Write; each answer with a Date replaces it.
    /// </summary>
    private ServerDateObservation? _lastServerDate;

    /// <summary>
    /// A client over <paramref name="handler"/>, or over its own handler whose server certificates
    /// pass <see cref="TlsRevocationPolicy"/>. <paramref name="rate"/> must hold the budgets of
    /// <paramref name="options"/>.
    /// </summary>
    public RpApiClient(RpApiOptions options, ApiRateState rate, TimeProvider time, HttpMessageHandler? handler = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(rate);
        ArgumentNullException.ThrowIfNull(time);
        // Matches compares the rate state's budgets with these options; a mismatch throws before
        // anything is built.
        if (!rate.Matches(options))
        {
            throw new ArgumentException("The rate state holds other budgets than the options.", nameof(rate));
        }

        _options = options;
        _rate = rate;
        _time = time;
        // The built-in handler does not follow redirects, so a 3xx comes back as the answer, and
        // it checks certificate chains with TlsRevocationPolicy.
        handler ??= new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            SslOptions = { CertificateChainPolicy = TlsRevocationPolicy.CreateChainPolicy() },
        };
        // No overall timeout: the header timer and the per-read idle timeout bound each call
        // instead, so a long event stream or download is not cut at a fixed total.
        _http = new HttpClient(handler) { BaseAddress = options.BaseUrl, Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>The last <c>Date</c> header any answer carried, with when it arrived.</summary>
    public ServerDateObservation? LastServerDate => Volatile.Read(ref _lastServerDate);

    /// <summary>Compares the key a submit answer echoes with the key that was sent.</summary>
    public static IdempotencyEcho CheckEcho(SubmitAnswer answer, string idempotencyKey)
    {
        ArgumentNullException.ThrowIfNull(answer);
        // A null or empty echoed key counts as absent; otherwise the keys compare ordinally, case
        // included.
        if (string.IsNullOrEmpty(answer.IdempotencyKey))
        {
            return IdempotencyEcho.Absent;
        }

        return string.Equals(answer.IdempotencyKey, idempotencyKey, StringComparison.Ordinal)
            ? IdempotencyEcho.Match
            : IdempotencyEcho.Mismatch;
    }

    /// <summary>How long until the caller's budget admits one more call; zero when it does now.</summary>
    public TimeSpan KeyBudgetWait(ApiCaller caller, BudgetBucket bucket)
    {
        ArgumentNullException.ThrowIfNull(caller);
        // Only looks; nothing is spent, unlike the TryAcquire in SendAsync.
        return _rate.Budgets.Wait(caller, bucket);
    }

    /// <summary>POST <c>outbound/invoices</c>: the XML under its idempotency key.</summary>
    public Task<ApiResult<SubmitAnswer>> SubmitInvoiceAsync(
        ApiCaller caller, Stream xml, string idempotencyKey, CancellationToken cancellationToken)
    {
        // The caller's stream is wrapped with ownsSource false, where Post passes true for its own
        // MemoryStream. CountingContent lets SendAsync arm the header timer once the body is
        // written and lets FailureOf recognize a stalled upload.
        var request = new HttpRequestMessage(HttpMethod.Post, Root + "outbound/invoices")
        {
            Content = new CountingContent(xml, ownsSource: false, "application/xml", _options.WriteIdleTimeout, _time),
        };
        request.Headers.Add("Idempotency-Key", idempotencyKey);
        return SendAsync(caller, BudgetBucket.Submit, request, Json(RpApiJsonContext.Default.SubmitAnswer), cancellationToken);
    }

    /// <summary>GET <c>outbound/changes</c>: one page of the changes feed from the cursor.</summary>
    public Task<ApiResult<ChangesPage>> GetOutboundChangesAsync(
        ApiCaller caller, string? cursor, CancellationToken cancellationToken) =>
        SendAsync(caller, BudgetBucket.Feed, Get("outbound/changes" + Query(("cursor", cursor))),
            Json(RpApiJsonContext.Default.ChangesPage), cancellationToken);

    /// <summary>GET <c>outbound/documents/{id}</c>: the document's envelope, unwrapped from <c>data</c>.</summary>
    public Task<ApiResult<OutboundEnvelope>> GetEnvelopeAsync(
        ApiCaller caller, string documentId, CancellationToken cancellationToken) =>
        SendAsync(caller, BudgetBucket.OutboundRead, Get("outbound/documents/" + Uri.EscapeDataString(documentId)),
            Select(Json(RpApiJsonContext.Default.OutboundEnvelopeResponse), r => r?.Data), cancellationToken);

    /// <summary>POST <c>inbound/queue/next</c>: a lease (200), a withheld notice (200) or nothing (204).</summary>
    public Task<ApiResult<QueueNext>> LeaseNextAsync(ApiCaller caller, CancellationToken cancellationToken) =>
        SendAsync(caller, BudgetBucket.Pull, new HttpRequestMessage(HttpMethod.Post, Root + "inbound/queue/next"),
            Select(Json(RpApiJsonContext.Default.QueueAnswer), answer => answer switch
            {
                null => new QueueNext(QueueNextKind.None, null),
                { Withheld: not null } => new QueueNext(QueueNextKind.Withheld, answer),
                _ => new QueueNext(QueueNextKind.Leased, answer),
            }), cancellationToken);

    /// <summary>
    /// GET <c>inbound/documents/{id}/xml</c>, streamed into <paramref name="destination"/> and hashed;
    /// more than <paramref name="maxBytes"/> stops the download as <c>too_large</c>.
    /// </summary>
    public Task<ApiResult<DownloadedBody>> DownloadInboundXmlAsync(
        ApiCaller caller, string documentId, Stream destination, long maxBytes, CancellationToken cancellationToken) =>
        SendAsync(caller, BudgetBucket.InboundXml, Get("inbound/documents/" + Uri.EscapeDataString(documentId) + "/xml"),
            Download(destination, maxBytes), cancellationToken);

    /// <summary>POST <c>inbound/documents/{id}/ack</c> with the lease's token.</summary>
    public Task<ApiResult<OutcomeAnswer>> AckAsync(
        ApiCaller caller, string documentId, string ackToken, CancellationToken cancellationToken) =>
        SendAsync(caller, BudgetBucket.Pull,
            Post(DocumentPath(documentId, "ack"), new AckRequest { AckToken = ackToken }, RpApiJsonContext.Default.AckRequest),
            Json(RpApiJsonContext.Default.OutcomeAnswer), cancellationToken);

    /// <summary>POST <c>inbound/documents/{id}/hold</c> with the lease's token and the reason.</summary>
    public Task<ApiResult<OutcomeAnswer>> HoldAsync(
        ApiCaller caller, string documentId, string ackToken, InboundHoldReason reason, CancellationToken cancellationToken) =>
        SendAsync(caller, BudgetBucket.Pull,
            Post(DocumentPath(documentId, "hold"), new HoldRequest { AckToken = ackToken, Reason = ReasonToken(reason) },
                RpApiJsonContext.Default.HoldRequest),
            Json(RpApiJsonContext.Default.OutcomeAnswer), cancellationToken);

    /// <summary>POST <c>inbound/documents/{id}/release</c>: the held document returns to the queue.</summary>
    public Task<ApiResult<OutcomeAnswer>> ReleaseHoldAsync(
        ApiCaller caller, string documentId, CancellationToken cancellationToken) =>
        SendAsync(caller, BudgetBucket.Pull, new HttpRequestMessage(HttpMethod.Post, DocumentPath(documentId, "release")),
            Json(RpApiJsonContext.Default.OutcomeAnswer), cancellationToken);

    /// <summary>GET <c>notices</c>: one page of the account's notices from the cursor.</summary>
    public Task<ApiResult<NoticesPage>> GetNoticesAsync(
        ApiCaller caller, string? cursor, CancellationToken cancellationToken) =>
        SendAsync(caller, BudgetBucket.Meta, Get("notices" + Query(("cursor", cursor))),
            Json(RpApiJsonContext.Default.NoticesPage), cancellationToken);

    /// <summary>GET <c>account/identity</c>: who the key belongs to.</summary>
    public Task<ApiResult<AccountIdentity>> GetAccountIdentityAsync(ApiCaller caller, CancellationToken cancellationToken) =>
        SendAsync(caller, BudgetBucket.Identity, Get("account/identity"),
            Json(RpApiJsonContext.Default.AccountIdentity), cancellationToken);

    /// <summary>GET <c>capabilities</c>: the key's mode.</summary>
    public Task<ApiResult<Capabilities>> GetCapabilitiesAsync(ApiCaller caller, CancellationToken cancellationToken) =>
        SendAsync(caller, BudgetBucket.Meta, Get("capabilities"),
            Json(RpApiJsonContext.Default.Capabilities), cancellationToken);

    /// <summary>GET <c>health</c>, without a key.</summary>
    public Task<ApiResult<HealthAnswer>> GetHealthAsync(CancellationToken cancellationToken) =>
        SendAsync(null, BudgetBucket.Meta, Get("health"), Json(RpApiJsonContext.Default.HealthAnswer), cancellationToken);

    /// <summary>GET <c>updates/manifest?channel=</c>: the channel's current release.</summary>
    public Task<ApiResult<UpdateManifestAnswer>> GetUpdateManifestAsync(
        ApiCaller caller, string channel, CancellationToken cancellationToken) =>
        SendAsync(caller, BudgetBucket.UpdateManifest, Get("updates/manifest" + Query(("channel", channel))),
            Json(RpApiJsonContext.Default.UpdateManifestAnswer), cancellationToken);

    /// <summary>
    /// GET <c>updates/package?channel=&amp;version=</c>, streamed into <paramref name="destination"/>
    /// and hashed; more than <paramref name="expectedSize"/> (or the largest package) stops it as <c>too_large</c>.
    /// </summary>
    public Task<ApiResult<DownloadedBody>> DownloadUpdatePackageAsync(
        ApiCaller caller, string version, string channel, Stream destination, long? expectedSize,
        CancellationToken cancellationToken) =>
        SendAsync(caller, BudgetBucket.UpdatePackage,
            Get("updates/package" + Query(("channel", channel), ("version", version))),
            Download(destination, expectedSize ?? UpdateManifestValidator.MaxPackageBytes), cancellationToken);

    /// <summary>
    /// Disposing the HttpClient also disposes the handler, a passed one included.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Spends the budget, paces, sends, and turns the answer (or its absence) into a result. A
    /// success body goes through <paramref name="readBody"/>; a refusal's body is read as
    /// <see cref="ErrorBody"/> and its code classified before its status.
    /// </summary>
    private async Task<ApiResult<T>> SendAsync<T>(
        ApiCaller? caller,
        BudgetBucket bucket,
        HttpRequestMessage request,
        BodyReader<T> readBody,
        CancellationToken cancellationToken)
        where T : class
    {
        // The request and its content are disposed on every return, the local throttle that sends
        // nothing included.
        using (request)
        {
            // A keyless call, such as health, spends no budget and carries no Authorization
            // header, but still waits on the pacer.
            if (caller is not null)
            {
                // The budget is checked before the pacer, so a spent key answers at once without
                // waiting its turn; the result is Transient with RetryAfter set to when a unit
                // frees, and IsLocalThrottle sets it apart from a server refusal.
                if (!_rate.Budgets.TryAcquire(caller, bucket, out TimeSpan wait))
                {
                    return new ApiResult<T>
                    {
                        Classification = new Classification(ErrorClass.Transient, LocalThrottleCode, true),
                        RetryAfter = wait,
                        IsLocalThrottle = true,
                    };
                }

                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", caller.Key.Reveal());
            }

            // The same limiter that PauseUntil pauses below, shared across the installation.
            await _rate.Limiter.WaitAsync(cancellationToken).ConfigureAwait(false);

            HttpResponseMessage response;
            // The linked source lets the header timer cancel this send without touching the
            // caller's token; both are disposed once headers arrive, so the timer bounds only the
            // wait for headers, and reading the body is bounded by ReadIdleAsync.
            using (var sendCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            using (var head = new HeadTimer(sendCts, _options.HeadTimeout, _time))
            {
                // The header timeout runs from the moment the body is on the wire.
                if (request.Content is CountingContent counting)
                {
                    counting.OnWritten(head.Arm);
                }
                else
                {
                    head.Arm();
                }

                try
                {
                    // ResponseHeadersRead returns once headers arrive and leaves the body in the
                    // stream, so the readers can cap and hash it as it comes.
                    response = await _http
                        .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, sendCts.Token)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested
                    && FailureOf(ex, head, request.Content) is { } failure)
                {
                    // A cancel by the caller's own token fails the filter and propagates; other
                    // exceptions are mapped by FailureOf, and one it does not know propagates too.
                    return Failed<T>(failure, null, null);
                }
            }

            using (response)
            {
                int status = (int)response.StatusCode;
                DateTimeOffset now = _time.GetUtcNow();
                ServerDateObservation? serverDate = null;
                if (response.Headers.Date is { } date)
                {
                    // The Date is kept together with the local time it arrived.
                    serverDate = new ServerDateObservation(date, now);
                    Volatile.Write(ref _lastServerDate, serverDate);
                }

                // Retry-After in seconds is used as is; a Retry-After date is measured from the
                // server's own Date, or local time without one, and never goes below zero: Date T
                // with Retry-After T+30s gives 30 s, and a date already past gives zero.
                TimeSpan? retryAfter = response.Headers.RetryAfter switch
                {
                    { Delta: { } delta } => delta,
                    { Date: { } at } => at - (response.Headers.Date ?? now) is var left && left > TimeSpan.Zero
                        ? left
                        : TimeSpan.Zero,
                    _ => null,
                };

                try
                {
                    // Only 2xx answers go through readBody.
                    if (response.IsSuccessStatusCode)
                    {
                        (T? value, string? fail) = await readBody(response.Content, cancellationToken).ConfigureAwait(false);
                        // A body the reader refuses, such as too_large or unexpected_response,
                        // makes the result Permanent under that code despite the 2xx status, and
                        // no value is returned.
                        return new ApiResult<T>
                        {
                            Classification = fail is null
                                ? ErrorClassifier.ClassifyResponse(status, null)
                                : new Classification(ErrorClass.Permanent, fail, true),
                            HttpStatus = status,
                            Value = fail is null ? value : null,
                            RetryAfter = retryAfter,
                            ServerDate = serverDate,
                        };
                    }

                    (ErrorBody? error, _) = await Json(RpApiJsonContext.Default.ErrorBody)(response.Content, cancellationToken)
                        .ConfigureAwait(false);
                    // The error body goes through the same size cap and parsing; when it is empty,
                    // too large or not JSON, error is null and classification gets no code.
                    bool notServed = error?.Code == NotServedCode;

                    // A plan ceiling is the key's own, not a reason to pause the installation.
                    if (retryAfter is { } pause && !notServed && status is 429 or 503)
                    {
                        // Pauses the pacer for the whole installation, not only this key, until
                        // now plus the wait.
                        _rate.Limiter.PauseUntil(now + pause);
                    }

                    // HttpStatus and RetryAfter are kept on a refusal too, so the caller can wait
                    // out the server's delay.
                    return new ApiResult<T>
                    {
                        Classification = ErrorClassifier.ClassifyResponse(status, error?.Code),
                        HttpStatus = status,
                        RetryAfter = retryAfter,
                        Error = error is null
                            ? null
                            : new ApiErrorDetail(error.Code, error.ExistingDocumentId, error.ResubmitNotBefore,
                                error.Ceiling, error.Feature),
                        ServerDate = serverDate,
                        IsNotServed = notServed,
                    };
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested
                    && FailureOf(ex, null, null) is { } failure)
                {
                    // A failure while reading the body keeps the status and server date already
                    // received; with no timer or content passed, FailureOf cannot name a header or
                    // write timeout here.
                    return Failed<T>(failure, status, serverDate);
                }
            }
        }
    }

    /// <summary>
    /// The result of a call with no usable answer; Value and Error stay null.
    /// </summary>
    private static ApiResult<T> Failed<T>(TransportFailure failure, int? status, ServerDateObservation? serverDate)
        where T : class => new()
    {
        Classification = ErrorClassifier.ClassifyTransportFailure(),
        HttpStatus = status,
        ServerDate = serverDate,
        Transport = failure,
    };

    /// <summary>
    /// Order matters: a stalled upload is named first, whatever exception it led to. A cancel that
    /// is not the caller's (the filters already exclude that) is a header timeout when the timer
    /// fired, otherwise a network break. Null lets the exception propagate.
    /// </summary>
    private static TransportFailure? FailureOf(Exception ex, HeadTimer? head, HttpContent? content) => ex switch
    {
        _ when content is CountingContent { WriteTimedOut: true } => TransportFailure.WriteIdleTimeout,
        BodyIdleTimeoutException => TransportFailure.BodyIdleTimeout,
        OperationCanceledException => head?.Fired == true ? TransportFailure.HeadTimeout : TransportFailure.Network,
        HttpRequestException { InnerException: AuthenticationException } => TransportFailure.Tls,
        HttpRequestException or IOException => TransportFailure.Network,
        _ => null,
    };

    /// <summary>Reads a success body: the value, or the code of why it is unusable.</summary>
    private delegate Task<(T? Value, string? Fail)> BodyReader<T>(HttpContent content, CancellationToken cancellationToken)
        where T : class;

    /// <summary>
    /// Buffers the whole body and then deserializes it. An empty body, as a 204 has, gives (null,
    /// null), so the call succeeds with no value; more than 4 MiB gives too_large; JSON that does
    /// not parse gives unexpected_response.
    /// </summary>
    private BodyReader<T> Json<T>(JsonTypeInfo<T> info)
        where T : class => async (content, cancellationToken) =>
    {
        using var buffer = new MemoryStream();
        if (await CopyAsync(content, buffer, MaxJsonBytes, null, cancellationToken).ConfigureAwait(false) is null)
        {
            return (null, TooLargeCode);
        }

        if (buffer.Length == 0)
        {
            return (null, null);
        }

        try
        {
            // GetBuffer avoids a copy; only its first Length bytes are valid.
            return (JsonSerializer.Deserialize(buffer.GetBuffer().AsSpan(0, (int)buffer.Length), info), null);
        }
        catch (JsonException)
        {
            return (null, UnexpectedResponseCode);
        }
    };

    /// <summary>
    /// Passes a failure code through unchanged; map also runs on a null value, which is how an
    /// empty 204 becomes QueueNextKind.None.
    /// </summary>
    private static BodyReader<TOut> Select<TIn, TOut>(BodyReader<TIn> reader, Func<TIn?, TOut?> map)
        where TIn : class
        where TOut : class => async (content, cancellationToken) =>
    {
        (TIn? value, string? fail) = await reader(content, cancellationToken).ConfigureAwait(false);
        return fail is null ? (map(value), null) : (null, fail);
    };

    /// <summary>
    /// A fresh hash per download, so the digest covers exactly the bytes written; over the cap
    /// gives too_large, and the destination keeps what was written before.
    /// </summary>
    private BodyReader<DownloadedBody> Download(Stream destination, long maxBytes) => async (content, cancellationToken) =>
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        return await CopyAsync(content, destination, maxBytes, hash, cancellationToken).ConfigureAwait(false) is { } bytes
            ? (new DownloadedBody(bytes, Convert.ToHexStringLower(hash.GetHashAndReset())), null)
            : (null, TooLargeCode);
    };

    /// <summary>Streams the body into <paramref name="destination"/>; null once it passes <paramref name="maxBytes"/>.</summary>
    private async Task<long?> CopyAsync(
        HttpContent content, Stream destination, long maxBytes, IncrementalHash? hash, CancellationToken cancellationToken)
    {
        await using Stream body = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // A rented array may be longer than CopyChunk, and each read fills as much of the whole
        // array as it can.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(CopyChunk);
        try
        {
            long total = 0;
            int read;
            while ((read = await ReadIdleAsync(body, buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                // The total is checked before the chunk is hashed or written, so the destination
                // never holds more than maxBytes: with a cap of 100 and chunks of 60 and 50, the
                // second makes 110 and returns null, leaving 60 bytes written.
                total += read;
                if (total > maxBytes)
                {
                    return null;
                }

                hash?.AppendData(buffer, 0, read);
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                TransferProgress.Report();
            }

            return total;
        }
        finally
        {
            // Returned in the finally, so a timeout or failed write still gives the array back.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>One read that fails with <see cref="BodyIdleTimeoutException"/> when no byte comes in time.</summary>
    private async ValueTask<int> ReadIdleAsync(Stream body, byte[] buffer, CancellationToken cancellationToken)
    {
        // A new timer for each read, so the limit is on the gap between arriving bytes, not on the
        // total: a slow but steady body never times out.
        using var idle = new CancellationTokenSource(_options.BodyIdleTimeout, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, idle.Token);
        try
        {
            return await body.ReadAsync(buffer, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (idle.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Only the idle timer firing while the caller's token is still clear becomes
            // BodyIdleTimeoutException; the caller's own cancel propagates as
            // OperationCanceledException.
            throw new BodyIdleTimeoutException();
        }
    }

    /// <summary>
    /// Get prefixes Root; Post takes a full path, and DocumentPath already builds it with Root.
    /// </summary>
    private static HttpRequestMessage Get(string path) => new(HttpMethod.Get, Root + path);

    /// <summary>
    /// The content owns the JSON MemoryStream, and CountingContent gives the body the same
    /// write-idle timeout and header-timer arming as a submit.
    /// </summary>
    private HttpRequestMessage Post<TBody>(string path, TBody body, JsonTypeInfo<TBody> info) =>
        new(HttpMethod.Post, path)
        {
            Content = new CountingContent(new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(body, info)),
                ownsSource: true, "application/json", _options.WriteIdleTimeout, _time),
        };

    private static string DocumentPath(string documentId, string action) =>
        Root + "inbound/documents/" + Uri.EscapeDataString(documentId) + "/" + action;

    /// <summary>
    /// Parameters with a null value are left out and values are escaped, with no '?' when none
    /// remain: (cursor, null) gives an empty string, (channel, "a b") gives ?channel=a%20b.
    /// </summary>
    private static string Query(params (string Name, string? Value)[] parameters)
    {
        string query = string.Join('&', parameters
            .Where(p => p.Value is not null)
            .Select(p => p.Name + "=" + Uri.EscapeDataString(p.Value!)));
        return query.Length == 0 ? string.Empty : "?" + query;
    }

    /// <summary>
    /// None, and any value not listed, gives null, so the HoldRequest carries no reason token.
    /// </summary>
    private static string? ReasonToken(InboundHoldReason reason) => reason switch
    {
        InboundHoldReason.MalformedParticipantId => "malformed_participant_id",
        InboundHoldReason.UnknownReceiver => "unknown_receiver",
        InboundHoldReason.NoDestination => "no_destination",
        _ => null,
    };
}
