/*
 * Keeps one lane's server-sent event stream open for as long as the caller lets it run,
 * reconnecting after each end. RunEventStreamAsync opens the stream through SendAsync, which
 * spends the StreamOpen budget, paces and applies the header timeout, and passes a body reader
 * that checks the media type, reports Connected and hands the body to ReadEventsAsync.
 * ReadEventsAsync parses the text/event-stream framing byte by byte, reads each chunk under the
 * body-idle timeout, and calls onSync for each complete sync event, with LaneOf pulling the lane
 * out of its JSON data.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Lanmedor.Api.Limits;
using Lanmedor.Api.Transport;
using Lanmedor.Core.Errors;

namespace Lanmedor.Api;

public sealed partial class RpApiClient
{
    private const string EventStreamMediaType = "text/event-stream";
    private const string SyncEvent = "sync";

    /// <summary>
    /// Holds the event stream of <paramref name="lane"/> (GET <c>events?lane=</c>) until cancelled:
    /// each <c>sync</c> event calls <paramref name="onSync"/> with the lane its data names (else the
    /// requested lane), and every end of the stream, failure or refusal is followed by a reconnect
    /// after the retry ladder's delay, or the server's Retry-After when longer. Each open spends the
    /// key's stream-open budget.
    /// </summary>
    public async Task RunEventStreamAsync(
        ApiCaller caller,
        string lane,
        Func<string, CancellationToken, ValueTask> onSync,
        Action<SseConnectionState> onState,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(caller);
        ArgumentNullException.ThrowIfNull(onSync);
        ArgumentNullException.ThrowIfNull(onState);
        // Counts ended or failed connections since the last one that opened; it sets the backoff
        // step and goes back to zero when a stream opens.
        int failures = 0;
        // Left only by an exception, such as the cancellation thrown from SendAsync or Task.Delay.
        for (;;)
        {
            bool connected = false;
            var request = Get("events" + Query(("lane", lane)));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(EventStreamMediaType));
            // A spent stream-open budget returns without sending, with RetryAfter set to the
            // budget's wait, so the delay below lasts at least that long.
            ApiResult<object> result = await SendAsync<object>(caller, BudgetBucket.StreamOpen, request,
                async (content, token) =>
                {
                    // An answer that is not an event stream becomes unexpected_response, and the
                    // loop still reconnects after the delay.
                    if (content.Headers.ContentType?.MediaType != EventStreamMediaType)
                    {
                        return (null, UnexpectedResponseCode);
                    }

                    // Set inside the reader, so Disconnected below is reported only after a
                    // Connected.
                    connected = true;
                    failures = 0;
                    onState(SseConnectionState.Connected);
                    await ReadEventsAsync(content, lane, onSync, token).ConfigureAwait(false);
                    return (null, null);
                },
                cancellationToken).ConfigureAwait(false);

            if (connected)
            {
                onState(SseConnectionState.Disconnected);
            }

            // A stream that opened and then ended reset failures to zero, so its reconnect uses
            // the first step of the ladder; each failure in a row moves one step further.
            TimeSpan delay = RetryPolicy.Backoff(++failures);
            if (result.RetryAfter is { } retryAfter && retryAfter > delay)
            {
                delay = retryAfter;
            }

            await Task.Delay(delay, _time, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads events until the stream ends. Comment lines (keepalives) are skipped; an event whose
    /// field lines pass the size cap raises <see cref="SseEventTooLargeException"/>.
    /// </summary>
    private async Task ReadEventsAsync(
        HttpContent content, string lane, Func<string, CancellationToken, ValueTask> onSync,
        CancellationToken cancellationToken)
    {
        await using Stream body = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        byte[] buffer = new byte[8192];
        // Bytes of the current line collect here and are decoded only at its newline, so a UTF-8
        // character split between two reads still decodes whole.
        using var line = new MemoryStream();
        string? eventType = null;
        var data = new StringBuilder();
        // Bytes of this event's field lines counted so far; comment lines and the blank line that
        // ends an event are never added.
        long eventBytes = 0;
        int read;
        while ((read = await ReadIdleAsync(body, buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            TransferProgress.Report();
            for (int i = 0; i < read; i++)
            {
                byte b = buffer[i];
                // A '\r' is dropped wherever it comes, so CRLF-ended lines read like LF-ended
                // ones; only '\n' ends a line.
                if (b != (byte)'\n')
                {
                    if (b != (byte)'\r')
                    {
                        line.WriteByte(b);
                        // The cap covers the event's earlier field lines plus the line being
                        // built: with a cap of 1000 and 900 bytes already counted, this line's
                        // 101st byte throws.
                        if (eventBytes + line.Length > _options.SseMaxEventBytes)
                        {
                            throw new SseEventTooLargeException();
                        }
                    }

                    continue;
                }

                string text = Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length);
                long lineBytes = line.Length;
                line.SetLength(0);
                // A blank line ends the event: only a sync event is handed on, and the event state
                // is reset whatever its type. An event still open when the stream ends is never
                // handed on.
                if (text.Length == 0)
                {
                    if (eventType == SyncEvent)
                    {
                        await onSync(LaneOf(data.ToString()) ?? lane, cancellationToken).ConfigureAwait(false);
                    }

                    eventType = null;
                    data.Clear();
                    eventBytes = 0;
                    continue;
                }

                if (text[0] == ':')
                {
                    // Comment lines, the keepalives, do not count toward the event size.
                    continue;
                }

                eventBytes += lineBytes;
                // A line without a colon is a field name with an empty value, and one space after
                // the colon is dropped; fields other than event and data, such as id or retry, are
                // ignored.
                int colon = text.IndexOf(':');
                string field = colon < 0 ? text : text[..colon];
                string value = colon < 0 ? string.Empty : text[(colon + 1)..];
                if (value.StartsWith(' '))
                {
                    value = value[1..];
                }

                if (field == "event")
                {
                    eventType = value;
                }
                else if (field == "data")
                {
                    // Several data lines are joined with '\n'.
                    data.Append(data.Length > 0 ? "\n" : string.Empty).Append(value);
                }
            }
        }
    }

    /// <summary>The <c>lane</c> of a <c>{"lane": …}</c> event payload, or null.</summary>
    private static string? LaneOf(string data)
    {
        // Empty or non-JSON data throws JsonException and gives null, as does a lane that is not a
        // string, so the caller falls back to the requested lane.
        try
        {
            using var document = JsonDocument.Parse(data);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("lane", out var lane)
                && lane.ValueKind == JsonValueKind.String
                    ? lane.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
