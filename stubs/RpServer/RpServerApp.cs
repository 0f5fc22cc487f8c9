// Stand-in for the RP server: the /rp/v1 routes RpApiClient calls (bodies are the Lanmedor.Api.Wire
// types, refusals the flat ErrorBody), and the /control routes a run uses to set a key's mode and
// identity, move an outbound document's phases, add notices and put documents in the inbound queue.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanmedor.Api.Wire;
using Lanmedor.Contracts.Update;
using Lanmedor.Core.Mapping;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace RpServer;

/// <summary>Builds the stand-in: Kestrel on 127.0.0.1 with its certificate, the state and the routes.</summary>
public static class RpServerApp
{
    private const int MaxBodyBytes = 20 * 1024 * 1024;
    private const int PageSize = 100;

    /// <summary>The wire's JSON: camelCase, nulls left out.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static WebApplication Build(RpServerSettings settings)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var keys = new ServerKeys(settings);
        builder.Services.AddSingleton(settings);
        builder.Services.AddSingleton(keys);
        builder.Services.AddSingleton(new RpState(TimeProvider.System));
        builder.Services.AddHostedService<PhaseClock>();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Limits.MaxRequestBodySize = MaxBodyBytes;
            kestrel.Listen(IPAddress.Loopback, settings.Port, listen => listen.UseHttps(keys.Tls));
        });

        var app = builder.Build();
        MapApi(app.MapGroup("/rp/v1"), settings, keys);
        MapControl(app.MapGroup("/control"));
        return app;
    }

    /// <summary>The started server's base address, <c>https://127.0.0.1:port/</c>.</summary>
    public static Uri BaseAddress(WebApplication app) =>
        new(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/");

    private static void MapApi(RouteGroupBuilder api, RpServerSettings settings, ServerKeys keys)
    {
        api.MapGet("/health", (RpState state) => Ok(new HealthAnswer { Status = "ok", ServerTime = state.Time.GetUtcNow() }));

        api.MapGet("/capabilities", (HttpContext http, RpState state) =>
            WithKey(http, state, key => Ok(new Capabilities { Mode = key.Mode })));

        api.MapGet("/account/identity", (HttpContext http, RpState state) =>
            WithKey(http, state, key => Ok(key.Identity)));

        api.MapGet("/notices", (HttpContext http, RpState state, string? cursor) => WithKey(http, state, key =>
            Page(key.Notices, cursor, (items, next, more) => new NoticesPage
            {
                Items = items, Cursor = next, PageSize = PageSize, HasMore = more, Gap = false, StreamAvailable = true,
            })));

        api.MapPost("/outbound/invoices", async (HttpContext http, RpState state) =>
        {
            if (KeyOf(http, state) is not { } key)
            {
                return Unauthorized();
            }

            string? idempotencyKey = http.Request.Headers["Idempotency-Key"];
            byte[] xml = await ReadBodyAsync(http);
            if (string.IsNullOrEmpty(idempotencyKey))
            {
                return Refuse(400, "invalid_idempotency_key");
            }

            if (xml.Length == 0)
            {
                return Refuse(400, "invalid_document");
            }

            lock (key)
            {
                // A repeat of the key answers its first document; the same document under another key is a duplicate.
                if (key.ByIdempotencyKey(idempotencyKey) is { } first)
                {
                    return Ok(Submitted(key, first), 200);
                }

                if (key.ByContent(KeyState.Hash(xml)) is { } existing)
                {
                    return Refuse(409, "duplicate_document", new ErrorBody
                    {
                        Code = "duplicate_document", Message = "The document was already submitted.", ExistingDocumentId = existing.Id,
                    });
                }

                return Ok(Submitted(key, key.Submit(idempotencyKey, xml, state.Time.GetUtcNow())), 201);
            }
        });

        api.MapGet("/outbound/changes", (HttpContext http, RpState state, string? cursor) => WithKey(http, state, key =>
            Page(key.Changes, cursor, (items, next, more) => new ChangesPage
            {
                Items = items, Cursor = next, HasMore = more, StreamAvailable = true,
            })));

        api.MapGet("/outbound/documents/{id}", (HttpContext http, RpState state, string id) => WithKey(http, state, key =>
            key.Outbound.TryGetValue(id, out var document)
                ? Ok(new OutboundEnvelopeResponse { Data = KeyState.Envelope(document) })
                : Refuse(404, "not_found")));

        api.MapPost("/inbound/queue/next", (HttpContext http, RpState state) => WithKey(http, state, key =>
            key.LeaseNext(state.Time.GetUtcNow(), settings.Lease) is { } document
                ? Ok(new QueueAnswer
                {
                    DocumentId = document.Id,
                    TransmissionId = document.TransmissionId,
                    SenderParticipantId = document.Sender,
                    ReceiverParticipantId = document.Receiver,
                    ContentSha256 = document.Sha256,
                    AckToken = document.AckToken,
                })
                : Results.NoContent()));

        api.MapGet("/inbound/documents/{id}/xml", (HttpContext http, RpState state, string id) => WithKey(http, state, key =>
            Inbound(key, id) is { State: not InboundState.Acked } document
                ? Results.Bytes(document.Xml, "application/xml")
                : Refuse(404, "not_found")));

        api.MapPost("/inbound/documents/{id}/ack", async (HttpContext http, RpState state, string id) =>
        {
            var request = await ReadJsonAsync<AckRequest>(http);
            return WithKey(http, state, key => Inbound(key, id) switch
            {
                null => Refuse(404, "not_found"),
                var document when KeyState.HoldsLease(document, request?.AckToken, state.Time.GetUtcNow()) =>
                    Outcome(document, InboundState.Acked, null, "acked"),
                _ => Refuse(409, "ack_not_matched"),
            });
        });

        api.MapPost("/inbound/documents/{id}/hold", async (HttpContext http, RpState state, string id) =>
        {
            var request = await ReadJsonAsync<HoldRequest>(http);
            return WithKey(http, state, key => Inbound(key, id) switch
            {
                null => Refuse(404, "not_found"),
                _ when request?.Reason is not (null or "malformed_participant_id" or "unknown_receiver" or "no_destination") =>
                    Refuse(400, "invalid_hold_reason"),
                var document when KeyState.HoldsLease(document, request?.AckToken, state.Time.GetUtcNow()) =>
                    Outcome(document, InboundState.Held, request?.Reason, "held"),
                _ => Refuse(409, "ack_not_matched"),
            });
        });

        api.MapPost("/inbound/documents/{id}/release", (HttpContext http, RpState state, string id) => WithKey(http, state, key =>
            Inbound(key, id) switch
            {
                null => Refuse(404, "not_found"),
                { State: InboundState.Held } document => Outcome(document, InboundState.Queued, null, "released"),
                _ => Refuse(409, "not_held"),
            }));

        api.MapGet("/updates/manifest", (HttpContext http, RpState state, string? channel) => WithKey(http, state, _ =>
            channel is not ("stable" or "pilot") ? Refuse(400, "invalid_channel")
            : keys.Release(channel) is { } release ? Ok(keys.Manifest(channel, release.Version, release.Path))
            : Refuse(404, "no_release")));

        api.MapGet("/updates/package", (HttpContext http, RpState state, string? channel, string? version) =>
            WithKey(http, state, _ =>
                channel is not ("stable" or "pilot") ? Refuse(400, "invalid_channel")
                : keys.Release(channel) is not { } release ? Refuse(404, "no_release")
                : !RpProductVersion.TryParse(version, out var asked) || asked != release.Version ? Refuse(410, "release_withdrawn")
                : Results.File(release.Path, "application/octet-stream")));

        api.MapGet("/events", async (HttpContext http, RpState state, string? lane) =>
        {
            if (KeyOf(http, state) is not { } key)
            {
                await Unauthorized().ExecuteAsync(http);
                return;
            }

            int? seen;
            lock (key)
            {
                seen = key.FeedLength(lane ?? string.Empty);
            }

            if (seen is null)
            {
                await Refuse(400, "invalid_lane").ExecuteAsync(http);
                return;
            }

            await StreamAsync(http, key, lane!, seen.Value, settings.KeepAlive);
        });
    }

    private static void MapControl(RouteGroupBuilder control)
    {
        // PUT /control/key {mode?, identity?}: the bearer key's mode (live|sandbox) and identity.
        control.MapPut("/key", async (HttpContext http, RpState state) =>
        {
            var request = await ReadJsonAsync<KeySettings>(http);
            return WithKey(http, state, key =>
            {
                if (request?.Mode is { } mode && mode is not ("live" or "sandbox"))
                {
                    return Refuse(400, "invalid_mode");
                }

                key.Mode = request?.Mode ?? key.Mode;
                key.Identity = request?.Identity ?? key.Identity;
                return Results.NoContent();
            });
        });

        // POST /control/outbound/{id}/advance: one step on. POST /control/outbound/{id}/phase {phase, status, detail?}.
        control.MapPost("/outbound/{id}/advance", (HttpContext http, RpState state, string id) => WithKey(http, state, key =>
            !key.Outbound.TryGetValue(id, out var document) ? Refuse(404, "not_found")
            : key.Step(document, state.Time.GetUtcNow()) ? Ok(KeyState.Envelope(document))
            : Refuse(409, "no_step_left")));

        control.MapPost("/outbound/{id}/phase", async (HttpContext http, RpState state, string id) =>
        {
            var request = await ReadJsonAsync<PhaseSetting>(http);
            return WithKey(http, state, key =>
            {
                if (!key.Outbound.TryGetValue(id, out var document))
                {
                    return Refuse(404, "not_found");
                }

                bool valid = request is { Phase: { } phase, Status: { } status } && (phase == "tdd"
                    ? StateMapper.ParseTddStatus(status) is not null
                    : KeyState.Phases.Contains(phase) && StateMapper.ParsePhaseStatus(status) is not null);
                if (!valid)
                {
                    return Refuse(400, "invalid_phase");
                }

                key.SetPhase(document, request!.Phase!, request.Status!, request.Detail, state.Time.GetUtcNow());
                return Ok(KeyState.Envelope(document));
            });
        });

        // POST /control/notices {name, notice}: a notice for the bearer key.
        control.MapPost("/notices", async (HttpContext http, RpState state) =>
        {
            var notice = await ReadJsonAsync<NoticeItem>(http);
            return WithKey(http, state, key =>
            {
                if (string.IsNullOrEmpty(notice?.Name))
                {
                    return Refuse(400, "invalid_notice");
                }

                key.Notices.Add(notice);
                return Results.NoContent();
            });
        });

        // POST /control/inbound?sender=&receiver= with the XML as the body: a document into the bearer key's queue.
        control.MapPost("/inbound", async (HttpContext http, RpState state, string? sender, string? receiver) =>
        {
            byte[] xml = await ReadBodyAsync(http);
            return WithKey(http, state, key =>
            {
                if (xml.Length == 0 || string.IsNullOrEmpty(sender) || string.IsNullOrEmpty(receiver))
                {
                    return Refuse(400, "invalid_document");
                }

                var document = new InboundDocument(sender, receiver, xml);
                key.Inbound.Add(document);
                return Ok(new QueueAnswer { DocumentId = document.Id, ContentSha256 = document.Sha256 }, 201);
            });
        });
    }

    /// <summary>Sends a sync event each time the lane's feed grows, and a keep-alive comment when it stays still.</summary>
    private static async Task StreamAsync(HttpContext http, KeyState key, string lane, int seen, TimeSpan keepAlive)
    {
        var cancel = http.RequestAborted;
        http.Response.ContentType = "text/event-stream";
        http.Response.Headers.CacheControl = "no-cache";
        await http.Response.Body.FlushAsync(cancel);
        try
        {
            while (!cancel.IsCancellationRequested)
            {
                Task grew;
                int length;
                lock (key)
                {
                    grew = key.Grew;
                    length = key.FeedLength(lane)!.Value;
                }

                string? frame = null;
                if (length > seen)
                {
                    seen = length;
                    frame = $"id: {length}\nevent: sync\ndata: {{\"lane\":\"{lane}\"}}\n\n";
                }
                else if (await Task.WhenAny(grew, Task.Delay(keepAlive, cancel)) != grew)
                {
                    frame = ": keepalive\n\n";
                }

                if (frame is not null)
                {
                    await http.Response.Body.WriteAsync(Encoding.UTF8.GetBytes(frame), cancel);
                    await http.Response.Body.FlushAsync(cancel);
                }
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
        }
    }

    /// <summary>One page of a feed from the cursor (the count of entries already read).</summary>
    private static IResult Page<TItem, TPage>(List<TItem> feed, string? cursor, Func<List<TItem>, string, bool, TPage> page)
    {
        int from = 0;
        if (!string.IsNullOrEmpty(cursor) && (!int.TryParse(cursor, out from) || from < 0 || from > feed.Count))
        {
            return Refuse(400, "invalid_cursor");
        }

        var items = feed.Skip(from).Take(PageSize).ToList();
        int next = from + items.Count;
        return Ok(page(items, next.ToString(System.Globalization.CultureInfo.InvariantCulture), next < feed.Count));
    }

    private static IResult Outcome(InboundDocument document, InboundState next, string? holdReason, string outcome)
    {
        document.State = next;
        document.AckToken = null;
        document.HoldReason = holdReason;
        return Ok(new OutcomeAnswer { Outcome = outcome });
    }

    private static InboundDocument? Inbound(KeyState key, string id) => key.Inbound.FirstOrDefault(d => d.Id == id);

    private static SubmitAnswer Submitted(KeyState key, OutboundDocument document) =>
        new() { DocumentId = document.Id, Mode = key.Mode, IdempotencyKey = document.IdempotencyKey };

    /// <summary>The bearer key's state, or null without a non-empty bearer key.</summary>
    private static KeyState? KeyOf(HttpContext http, RpState state)
    {
        string header = http.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && header[7..].Trim() is { Length: > 0 } key
            ? state.Key(key)
            : null;
    }

    private static IResult WithKey(HttpContext http, RpState state, Func<KeyState, IResult> answer)
    {
        if (KeyOf(http, state) is not { } key)
        {
            return Unauthorized();
        }

        lock (key)
        {
            return answer(key);
        }
    }

    private static IResult Unauthorized() => Refuse(401, "invalid_integration_credential");

    private static IResult Ok<T>(T value, int status = 200) => Results.Json(value, Json, statusCode: status);

    private static IResult Refuse(int status, string code, ErrorBody? body = null) =>
        Results.Json(body ?? new ErrorBody { Code = code }, Json, statusCode: status);

    private static async Task<byte[]> ReadBodyAsync(HttpContext http)
    {
        using var buffer = new MemoryStream();
        await http.Request.Body.CopyToAsync(buffer, http.RequestAborted);
        return buffer.ToArray();
    }

    private static async Task<T?> ReadJsonAsync<T>(HttpContext http)
        where T : class
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(http.Request.Body, Json, http.RequestAborted);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed record KeySettings(string? Mode, AccountIdentity? Identity);

    private sealed record PhaseSetting(string? Phase, string? Status, string? Detail);

    /// <summary>Moves every outbound document one step on each <see cref="RpServerSettings.PhaseStep"/>.</summary>
    private sealed class PhaseClock(RpState state, RpServerSettings settings) : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            if (settings.PhaseStep <= TimeSpan.Zero)
            {
                return;
            }

            using var timer = new PeriodicTimer(settings.PhaseStep, state.Time);
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                foreach (var key in state.Keys)
                {
                    lock (key)
                    {
                        foreach (var document in key.Outbound.Values)
                        {
                            key.Step(document, state.Time.GetUtcNow());
                        }
                    }
                }
            }
        }
    }
}
