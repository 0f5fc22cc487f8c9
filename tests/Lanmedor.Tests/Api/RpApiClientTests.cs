/*
 * Tests the RP API client against an in-memory HttpMessageHandler and a fake clock. They check the
 * shape of each request, how answers are classified, local throttling, streamed downloads and the
 * event stream. Each test passes Create a function that plays the server. Create wires that
 * function into a Server handler, which records every request as one line and then answers through
 * the function. The client and its rate state share the fake clock, so a test moves time with
 * Advance instead of waiting for it. Reply builds JSON answers and can also adjust headers such as
 * Date or Retry-After.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lanmedor.Api;
using Lanmedor.Api.Limits;
using Lanmedor.Api.Wire;
using Lanmedor.Core;
using Lanmedor.Core.Domain;
using Lanmedor.Core.Errors;
using Microsoft.Extensions.Time.Testing;

namespace Lanmedor.Tests.Api;

public sealed class RpApiClientTests
{
    /// <summary>
    /// A live-mode caller whose key is sent as the Bearer token on every recorded call except
    /// health.
    /// </summary>
    private static readonly ApiCaller Caller = new("c1", new SecretString("key-1"), CompanyMode.Live);
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Every_call_sends_the_contract_path_with_the_key()
    {
        // Every request gets status 200 and an empty JSON object, because only the recorded
        // requests matter here.
        var (client, server, _) = Create((_, _, _) => Reply(200, "{}"));

        await client.SubmitInvoiceAsync(Caller, new MemoryStream("<Invoice/>"u8.ToArray()), "k1", None);
        await client.GetOutboundChangesAsync(Caller, "c/1", None);
        await client.GetEnvelopeAsync(Caller, "d1", None);
        await client.LeaseNextAsync(Caller, None);
        await client.DownloadInboundXmlAsync(Caller, "d1", new MemoryStream(), 100, None);
        await client.AckAsync(Caller, "d1", "t", None);
        await client.HoldAsync(Caller, "d1", "t", InboundHoldReason.UnknownReceiver, None);
        await client.ReleaseHoldAsync(Caller, "d1", None);
        await client.GetNoticesAsync(Caller, null, None);
        await client.GetAccountIdentityAsync(Caller, None);
        await client.GetCapabilitiesAsync(Caller, None);
        await client.GetHealthAsync(None);
        await client.GetUpdateManifestAsync(Caller, "stable", None);
        await client.DownloadUpdatePackageAsync(Caller, "1.2.3", "stable", new MemoryStream(), 100, None);

        // The expected lines follow the Server's join order with empty parts left out, so health
        // shows no Authorization and bodiless calls end at the key. The cursor c/1 must be escaped
        // to c%2F1, and the package query lists channel before version whatever the argument
        // order.
        Assert.Equal(new[]
        {
            "POST /rp/v1/outbound/invoices Bearer key-1 k1 application/xml <Invoice/>",
            "GET /rp/v1/outbound/changes?cursor=c%2F1 Bearer key-1",
            "GET /rp/v1/outbound/documents/d1 Bearer key-1",
            "POST /rp/v1/inbound/queue/next Bearer key-1",
            "GET /rp/v1/inbound/documents/d1/xml Bearer key-1",
            "POST /rp/v1/inbound/documents/d1/ack Bearer key-1 application/json {\"ackToken\":\"t\"}",
            "POST /rp/v1/inbound/documents/d1/hold Bearer key-1 application/json {\"ackToken\":\"t\",\"reason\":\"unknown_receiver\"}",
            "POST /rp/v1/inbound/documents/d1/release Bearer key-1",
            "GET /rp/v1/notices Bearer key-1",
            "GET /rp/v1/account/identity Bearer key-1",
            "GET /rp/v1/capabilities Bearer key-1",
            "GET /rp/v1/health",
            "GET /rp/v1/updates/manifest?channel=stable Bearer key-1",
            "GET /rp/v1/updates/package?channel=stable&version=1.2.3 Bearer key-1",
        }, server.Requests);
    }

    [Fact]
    public async Task Submit_reads_the_answer_and_records_the_server_date()
    {
        // The server's Date is five seconds after the fake clock's starting instant.
        var date = new DateTimeOffset(2030, 1, 1, 0, 0, 5, TimeSpan.Zero);
        var (client, _, time) = Create((_, _, _) => Reply(201,
            """{"documentId":"0b8f3c2e-1d4a-4f7e-9a6b-2c5d8e1f3a7b","mode":"live","idempotencyKey":"k1"}""",
            r => r.Headers.Date = date));

        var result = await client.SubmitInvoiceAsync(Caller, new MemoryStream([1, 2]), "k1", None);

        Assert.True(result.IsAccepted);
        Assert.Equal(("live", 201), (result.Value!.Mode, result.HttpStatus));
        // Skew is the local clock minus the server date, here 0 minus 5 seconds, which gives minus
        // five seconds.
        Assert.Equal(time.GetUtcNow() - date, client.LastServerDate!.Skew);
        // CheckEcho compares the answer's idempotency key with the key sent. Equal keys give
        // Match, different keys give Mismatch, and an answer without a key gives Absent.
        Assert.Equal(IdempotencyEcho.Match, RpApiClient.CheckEcho(result.Value, "k1"));
        Assert.Equal(IdempotencyEcho.Mismatch, RpApiClient.CheckEcho(result.Value, "k2"));
        Assert.Equal(IdempotencyEcho.Absent, RpApiClient.CheckEcho(new SubmitAnswer(), "k1"));
    }

    /// <summary>
    /// Each row gives a status, a body, the expected class and code, and whether the answer is
    /// not-served. A 409 duplicate_document counts as Accepted, a non-JSON 403 as Configuration, a
    /// 429 not_served as Transient and flagged, and an empty 502 as Transient. An unparsable 200
    /// becomes a Permanent unexpected_response.
    /// </summary>
    [Theory]
    [InlineData(200, """{"outcome":"acked"}""", ErrorClass.Accepted, null, false)]
    [InlineData(409, """{"code":"duplicate_document","existingDocumentId":"d0"}""", ErrorClass.Accepted, "duplicate_document", false)]
    [InlineData(403, "<html>proxy</html>", ErrorClass.Configuration, null, false)]
    [InlineData(429, """{"code":"not_served","feature":"hold"}""", ErrorClass.Transient, "not_served", true)]
    [InlineData(502, "", ErrorClass.Transient, null, false)]
    [InlineData(200, "not json", ErrorClass.Permanent, "unexpected_response", false)]
    public async Task Answers_are_classified_by_their_code_before_their_status(
        int status, string body, ErrorClass expected, string? code, bool notServed)
    {
        var (client, _, _) = Create((_, _, _) => Reply(status, body));

        var result = await client.AckAsync(Caller, "d1", "t", None);

        Assert.Equal((expected, code, notServed, status), (result.Classification.Class, result.Classification.Code,
            result.IsNotServed, result.HttpStatus));
        // The extra error fields are read only with their matching code: the existing document id
        // with the duplicate, and the feature name with not-served.
        Assert.Equal(code == "duplicate_document" ? "d0" : null, result.Error?.ExistingDocumentId);
        Assert.Equal(code == "not_served" ? "hold" : null, result.Error?.Feature);
    }

    [Fact]
    public async Task Retry_after_pauses_every_later_call_until_it_passes()
    {
        int calls = 0;
        // Interlocked keeps the count exact if calls overlap. Only the first call gets a 503 with
        // a thirty-second Retry-After.
        var (client, _, time) = Create((_, _, _) => Interlocked.Increment(ref calls) == 1
            ? Reply(503, """{"code":"gateway_busy"}""", r => r.Headers.RetryAfter = new(TimeSpan.FromSeconds(30)))
            : Reply(200, """{"mode":"live"}"""));

        var first = await client.GetCapabilitiesAsync(Caller, None);
        // This call is started without awaiting so the test can see it held by the first answer's
        // pause. It is a health call, so the test shows that the pause reaches other endpoints.
        var second = client.GetHealthAsync(None);
        // A short real delay, so that a call which is not paused has time to finish before the
        // check.
        await Task.Delay(50);

        Assert.Equal((ErrorClass.Transient, TimeSpan.FromSeconds(30)), (first.Classification.Class, first.RetryAfter));
        Assert.False(second.IsCompleted);
        // The pause runs on the fake clock, so advancing it the full thirty seconds releases the
        // waiting call.
        time.Advance(TimeSpan.FromSeconds(30));
        Assert.True((await second).IsAccepted);
    }

    [Fact]
    public async Task A_spent_key_budget_answers_locally_and_sends_nothing()
    {
        // A download accepts any body; the test only counts the calls that reach the handler.
        var (client, server, time) = Create((_, _, _) => Reply(200, "x"));

        // The package bucket is 6 an hour on the server; the key spends 0.9 of it.
        for (int i = 0; i < 5; i++)
        {
            Assert.True((await client.DownloadUpdatePackageAsync(Caller, "1.0.0", "stable", new MemoryStream(), 1, None)).IsAccepted);
        }

        // 0.9 of 6 is 5.4, so five downloads fit in the hour and the sixth is refused.
        var refused = await client.DownloadUpdatePackageAsync(Caller, "1.0.0", "stable", new MemoryStream(), 1, None);

        // A local refusal is Transient, and its wait is the rest of the bucket's hour.
        Assert.Equal((true, ErrorClass.Transient, TimeSpan.FromHours(1)), (refused.IsLocalThrottle, refused.Classification.Class, refused.RetryAfter));
        // Only the five accepted downloads reached the handler.
        Assert.Equal(5, server.Requests.Count);
        Assert.Equal(TimeSpan.FromHours(1), client.KeyBudgetWait(Caller, BudgetBucket.UpdatePackage));
        // Budgets are kept per bucket, so spending the package budget leaves the inbound XML
        // budget untouched.
        Assert.Equal(TimeSpan.Zero, client.KeyBudgetWait(Caller, BudgetBucket.InboundXml));
        time.Advance(TimeSpan.FromHours(1));
        // After an hour on the fake clock, the package budget is free again.
        Assert.Equal(TimeSpan.Zero, client.KeyBudgetWait(Caller, BudgetBucket.UpdatePackage));
    }

    /// <summary>
    /// A 10-byte body under a 10-byte cap passes, which shows that the cap is inclusive. A
    /// 200,000-byte body is one byte over its 199,999 cap and is refused.
    /// </summary>
    [Theory]
    [InlineData(10, 10, false)]
    [InlineData(200_000, 199_999, true)]
    public async Task Downloads_are_counted_and_hashed_as_streamed_and_stop_past_the_cap(int length, long max, bool tooLarge)
    {
        // Random content, checked below by its length and its lowercase-hex SHA-256.
        byte[] bytes = RandomNumberGenerator.GetBytes(length);
        // StreamContent over an unseekable stream has no length known ahead, so the client can
        // only find the size by counting as it reads.
        var (client, _, _) = Create((_, _, _) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StreamContent(new UnseekableStream(bytes)),
        }));
        var destination = new MemoryStream();

        var result = await client.DownloadInboundXmlAsync(Caller, "d1", destination, max, None);

        if (tooLarge)
        {
            Assert.Equal((ErrorClass.Permanent, "too_large"), (result.Classification.Class, result.Classification.Code));
            // No value is returned once the cap is passed; the test does not check what reached
            // the destination.
            Assert.Null(result.Value);
        }
        else
        {
            // The result carries the byte count and the SHA-256 of what was streamed, and the
            // destination holds exactly the served bytes.
            Assert.Equal(new DownloadedBody(length, Convert.ToHexStringLower(SHA256.HashData(bytes))), result.Value);
            Assert.Equal(bytes, destination.ToArray());
        }
    }

    /// <summary>
    /// A 204 with no body means the queue is empty. A withheld object means documents are held
    /// back. A document with an ack token is a lease.
    /// </summary>
    [Theory]
    [InlineData(204, "", QueueNextKind.None)]
    [InlineData(200, """{"withheld":{"count":2}}""", QueueNextKind.Withheld)]
    [InlineData(200, """{"documentId":"d1","ackToken":"t","contentSha256":"ab"}""", QueueNextKind.Leased)]
    public async Task Queue_next_tells_empty_withheld_and_leased_apart(int status, string body, QueueNextKind kind)
    {
        var (client, _, _) = Create((_, _, _) => Reply(status, body));

        var result = await client.LeaseNextAsync(Caller, None);

        Assert.True(result.IsAccepted);
        Assert.Equal(kind, result.Value!.Kind);
        // Only a leased answer carries the ack token that later ack and hold calls send.
        Assert.Equal(kind == QueueNextKind.Leased ? "t" : null, result.Value.Answer?.AckToken);
    }

    [Fact]
    public async Task Envelope_is_unwrapped_and_read_as_a_snapshot()
    {
        // The document sits under a data wrapper. Its mls status "sideways" is not a known phase
        // status, and tdd is an object here but a bare string in the last assertion.
        var (client, _, _) = Create((_, _, _) => Reply(200, """
            {"data":{"invoice":{"invoiceUuid":"u1","validation":{"status":"failed","detail":"bad_vat","at":"2030-01-01T00:00:00Z"},
            "mls":{"status":"sideways"}},"tdd":{"status":"accepted"},"retryHint":"later"}}
            """));

        var envelope = (await client.GetEnvelopeAsync(Caller, "d1", None)).Value!;
        var snapshot = envelope.ToSnapshot();

        Assert.Equal("u1", envelope.Invoice!.InvoiceUuid);
        // The validation phase keeps both its detail and its timestamp.
        Assert.Equal(new PhaseSnapshot(PhaseStatus.Failed, "bad_vat", DateTimeOffset.Parse("2030-01-01T00:00:00Z")), snapshot.Validation);
        // The unknown mls status reads as no snapshot rather than an error, and the retry hint is
        // copied through.
        Assert.Equal((null, TddStatus.Accepted, "later"), (snapshot.Mls, snapshot.Tdd, snapshot.RetryHint));
        // A bare string tdd value is read the same way as the object form.
        Assert.Equal(TddStatus.NotRequired,
            new OutboundEnvelope { TddRaw = JsonDocument.Parse("\"not_required\"").RootElement }.ToSnapshot().Tdd);
    }

    [Fact]
    public async Task A_malformed_notice_expiry_is_read_as_none()
    {
        // The first notice's expiry is not a timestamp; the second notice's expiry is.
        var (client, _, _) = Create((_, _, _) => Reply(200, """
            {"items":[{"name":"a","notice":{"expiresAt":"soon","count":1}},{"name":"b","notice":{"expiresAt":"2030-02-01T00:00:00Z"}}]}
            """));

        var items = (await client.GetNoticesAsync(Caller, null, None)).Value!.Items!;

        // The bad expiry becomes null, and the rest of the same notice, its count, is still read.
        Assert.Equal((null, 1), (items[0].Notice!.ExpiresAt, items[0].Notice!.Count));
        Assert.Equal(DateTimeOffset.Parse("2030-02-01T00:00:00Z"), items[1].Notice!.ExpiresAt);
    }

    [Fact]
    public async Task Headers_that_do_not_come_in_time_are_a_transient_transport_failure()
    {
        // The handler never answers by itself. It ends only when the client's token cancels it,
        // which is what the head timeout does.
        var (client, _, time) = Create(async (_, _, ct) =>
        {
            await Task.Delay(Timeout.Infinite, ct);
            return new HttpResponseMessage();
        });

        var pending = client.GetCapabilitiesAsync(Caller, None);
        // Advancing by exactly the default head timeout is enough to trip it.
        time.Advance(new RpApiOptions().HeadTimeout);
        var result = await pending;

        // A head timeout is a transport failure and has no HTTP status.
        Assert.Equal((ErrorClass.Transient, TransportFailure.HeadTimeout, null), (result.Classification.Class, result.Transport, result.HttpStatus));
    }

    [Fact]
    public async Task Event_stream_forwards_sync_events_and_reconnects_until_cancelled()
    {
        int connects = 0;
        // The first connection sends a comment, a sync event with a lane, an unrelated event, and
        // a sync event with no data. Every later connection sends one sync event whose data line
        // is 70,000 characters long. Each stream then ends.
        var (client, server, time) = Create((_, _, _) =>
        {
            string stream = Interlocked.Increment(ref connects) == 1
                ? ": keepalive\n\nevent: sync\ndata: {\"lane\":\"changes\"}\n\nevent: other\ndata: x\n\nevent: sync\n\n"
                : "event: sync\ndata: " + new string('x', 70_000) + "\n\n";
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(stream, Encoding.UTF8, "text/event-stream"),
            });
        });
        var synced = new ConcurrentQueue<string>();
        var states = new ConcurrentQueue<SseConnectionState>();
        using var cts = new CancellationTokenSource();

        // The handler records each forwarded lane, and states.Enqueue receives every change of
        // connection state.
        var run = client.RunEventStreamAsync(Caller, "lane-a", (lane, _) =>
        {
            synced.Enqueue(lane);
            return ValueTask.CompletedTask;
        }, states.Enqueue, cts.Token);
        // Reconnects wait on the fake clock, so the clock is moved a minute at a time, at most 200
        // times, until a second connection is made.
        for (int i = 0; i < 200 && Volatile.Read(ref connects) < 2; i++)
        {
            time.Advance(TimeSpan.FromMinutes(1));
            await Task.Delay(20);
        }

        // From here the clock is no longer moved, which holds back any later reconnect while the
        // second disconnect arrives.
        for (int i = 0; i < 200 && states.Count < 4; i++)
        {
            await Task.Delay(10);
        }

        cts.Cancel();
        // The run ends only through cancellation, and it reports the cancellation by throwing.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        // changes comes from the first event's data, and the data-less sync falls back to the lane
        // the stream was opened for. The unrelated event and the oversized one are not forwarded.
        Assert.Equal(new[] { "changes", "lane-a" }, synced);
        Assert.Equal(new[] { SseConnectionState.Connected, SseConnectionState.Disconnected,
            SseConnectionState.Connected, SseConnectionState.Disconnected }, states);
        // The subscribed lane is sent as a query parameter, together with the caller's key.
        Assert.Equal("GET /rp/v1/events?lane=lane-a Bearer key-1", server.Requests.First());
    }

    /// <summary>
    /// Builds the client, its recording handler and the shared clock. The rate state is made from
    /// the same clock, so budgets and Retry-After pauses follow Advance.
    /// </summary>
    private static (RpApiClient Client, Server Server, FakeTimeProvider Time) Create(
        Func<HttpRequestMessage, string?, CancellationToken, Task<HttpResponseMessage>> answer)
    {
        var time = new FakeTimeProvider(new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero));
        var options = new RpApiOptions { BaseUrl = new Uri("https://rp.test/") };
        var server = new Server(answer);
        return (new RpApiClient(options, ApiRateState.CreateDefault(time), time, server), server, time);
    }

    /// <summary>
    /// Wraps a status and a JSON body; the optional action can change the message, for example its
    /// headers, before it is returned.
    /// </summary>
    private static Task<HttpResponseMessage> Reply(int status, string body, Action<HttpResponseMessage>? headers = null)
    {
        var response = new HttpResponseMessage((HttpStatusCode)status)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        headers?.Invoke(response);
        return Task.FromResult(response);
    }

    /// <summary>Answers each request through the test's function and records what was sent.</summary>
    private sealed class Server(Func<HttpRequestMessage, string?, CancellationToken, Task<HttpResponseMessage>> answer)
        : HttpMessageHandler
    {
        /// <summary>
        /// A concurrent queue, because the event-stream test reads it while the client may still be
        /// sending.
        /// </summary>
        public ConcurrentQueue<string> Requests { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read before answering, so it can be both recorded and passed to the
            // test's function.
            string? body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
            string?[] parts =
            [
                request.Method.Method,
                request.RequestUri!.PathAndQuery,
                request.Headers.Authorization?.ToString(),
                request.Headers.TryGetValues("Idempotency-Key", out var key) ? key.Single() : null,
                request.Content?.Headers.ContentType?.MediaType,
                body,
            ];
            // Empty parts are dropped, so a missing header or body leaves no gap in the line.
            Requests.Enqueue(string.Join(' ', parts.Where(p => !string.IsNullOrEmpty(p))));
            return await answer(request, body, cancellationToken);
        }
    }

    /// <summary>A body of unknown length, so the cap is met only while streaming.</summary>
    private sealed class UnseekableStream(byte[] bytes) : MemoryStream(bytes)
    {
        public override bool CanSeek => false;
    }
}
