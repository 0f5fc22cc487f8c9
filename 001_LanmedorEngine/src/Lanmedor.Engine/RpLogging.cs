using System.Text;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Compact;

namespace Lanmedor.Engine;

/// <summary>
/// The Engine's file log: a rolling compact-JSON file sink behind one
/// <see cref="RpLogSanitizer"/>, bridged into the generic host logger via
/// <c>AddSerilog</c>.
/// (1) Rolling file sink: daily files, rolled on size as well, with at most
///     <see cref="MaxRetainedFiles"/> files kept and none older than
///     <see cref="RetainedDays"/> days; per-file size cap
///     <see cref="FileSizeLimitBytes"/>.
/// (2) Microsoft/System categories are floored at Warning.
/// (3) The sanitizer replaces an event's exception by its type name and HResult,
///     and folds repeated lines with the same template and properties within
///     <see cref="RpLogSanitizer.RepeatWindow"/> into one line carrying a
///     <c>RepeatsSuppressed</c> count.
/// </summary>
public static class RpLogging
{
    /// <summary>Days a rolled file is kept.</summary>
    public const int RetainedDays = 14;
    /// <summary>Hard cap on retained rolled files.</summary>
    public const int MaxRetainedFiles = 64;
    /// <summary>Per-file size cap.</summary>
    public const long FileSizeLimitBytes = 10L * 1024 * 1024;

    /// <summary>
    /// Adds the sanitized rolling file log to the host logger. The caller supplies
    /// the logs directory.
    /// </summary>
    public static ILoggingBuilder AddResidentAgentFileLog(
        this ILoggingBuilder builder,
        string logsDirectory,
        LogEventLevel minimum = LogEventLevel.Information)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentException.ThrowIfNullOrWhiteSpace(logsDirectory);
        var inner = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .WriteTo.File(
                new CompactJsonFormatter(),
                Path.Join(logsDirectory, "rp-.log"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: FileSizeLimitBytes,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: MaxRetainedFiles,
                retainedFileTimeLimit: TimeSpan.FromDays(RetainedDays))
            .CreateLogger();
        return builder.AddSerilog(CreatePipeline(inner, minimum), dispose: true);
    }

    /// <summary>
    /// The pipeline: minimum level, category floors, then the shared
    /// <see cref="RpLogSanitizer"/> wrapping the given sink directly.
    /// </summary>
    internal static Logger CreatePipeline(ILogEventSink sink, LogEventLevel minimum) =>
        new LoggerConfiguration()
            .MinimumLevel.Is(minimum)
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("System", LogEventLevel.Warning)
            .WriteTo.Sink(new RpLogSanitizer(sink))
            .CreateLogger();
}

/// <summary>
/// <see cref="ILogEventSink"/> wrapper that sanitizes before forwarding and folds
/// repeats (<see cref="RpLogging"/> contract). An event is a repeat of an earlier
/// one when its key (message template + every property name/value EXCEPT
/// <c>SourceContext</c>, in Ordinal property-name order) is identical and it
/// arrived within <see cref="RepeatWindow"/> of that key's last emit: the repeat is
/// dropped and counted. The first event of that key after the window closes is
/// forwarded with the folded count as a <see cref="RepeatsSuppressedProperty"/>
/// property.
/// The dedup map is bounded at <see cref="MaxTrackedKeys"/> keys: beyond that,
/// expired keys are removed and, if the bound STILL holds, the whole map is
/// cleared. Thread-safe (one lock); emits are forwarded OUTSIDE the lock.
/// </summary>
internal sealed class RpLogSanitizer : ILogEventSink, IDisposable
{
    public const string ExceptionTypeProperty = "ExceptionType";
    public const string ExceptionHResultProperty = "ExceptionHResult";
    /// <summary>
    /// Property on a folded key's next emit: the number of identical lines
    /// suppressed before it.
    /// </summary>
    public const string RepeatsSuppressedProperty = "RepeatsSuppressed";

    /// <summary>
    /// Fold span: repeats within this span of the key's last EMIT fold into one
    /// counted line.
    /// </summary>
    public static readonly TimeSpan RepeatWindow = TimeSpan.FromMinutes(5);

    /// <summary>Bound on the dedup map (see class summary).</summary>
    internal const int MaxTrackedKeys = 4096;

    private readonly ILogEventSink _inner;
    private readonly Lock _gate = new();

    // Dedup key (template + non-SourceContext props) → the key's last EMITTED
    // event time and folded count.
    private readonly Dictionary<string, Entry> _seen = new(StringComparer.Ordinal);

    private sealed class Entry
    {
        public Entry(DateTimeOffset writtenAt) => WrittenAt = writtenAt;

        /// <summary>Last EMITTED event for this key — the window anchors on it.</summary>
        public DateTimeOffset WrittenAt { get; }

        public int Suppressed { get; set; }
    }

    public RpLogSanitizer(ILogEventSink inner)
    {
        ArgumentNullException.ThrowIfNull(inner);
        _inner = inner;
    }

    public void Emit(LogEvent logEvent)
    {
        ArgumentNullException.ThrowIfNull(logEvent);
        var key = KeyOf(logEvent);
        int suppressed;
        lock (_gate)
        {
            if (_seen.TryGetValue(key, out var entry)
                && logEvent.Timestamp - entry.WrittenAt < RepeatWindow)
            {
                // Repeat inside the window: fold it into the count carried by the
                // key's next emit.
                entry.Suppressed++;
                return;
            }
            // First event of the key, or one arriving after the window closed:
            // forwarded with the count folded while the window was open. Each emit
            // re-anchors the window.
            suppressed = entry?.Suppressed ?? 0;
            if (_seen.Count >= MaxTrackedKeys)
            {
                Forget(logEvent.Timestamp);
            }
            _seen[key] = new Entry(logEvent.Timestamp);
        }
        _inner.Emit(Sanitize(logEvent, suppressed));
    }

    public void Dispose()
    {
        (_inner as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Exception collapse (type name + HResult scalars) and suppressed-repeat
    /// marker. Same instance when there is nothing to change.
    /// </summary>
    internal static LogEvent Sanitize(LogEvent logEvent, int suppressed)
    {
        if (logEvent.Exception is null && suppressed == 0)
        {
            return logEvent;
        }
        var properties = logEvent.Properties.Select(pair => new LogEventProperty(pair.Key, pair.Value)).ToList();
        if (logEvent.Exception is { } exception)
        {
            // The exception object never reaches a sink — only its type and HResult,
            // since its message may embed caller content.
            properties.RemoveAll(p => p.Name is ExceptionTypeProperty or ExceptionHResultProperty);
            properties.Add(new(ExceptionTypeProperty, new ScalarValue(exception.GetType().Name)));
            properties.Add(new(ExceptionHResultProperty, new ScalarValue(exception.HResult)));
        }
        if (suppressed > 0)
        {
            properties.Add(new(RepeatsSuppressedProperty, new ScalarValue(suppressed)));
        }
        return new LogEvent(logEvent.Timestamp, logEvent.Level, null, logEvent.MessageTemplate, properties);
    }

    /// <summary>
    /// Template text + every property name and value except SourceContext, in
    /// Ordinal property-name order, so the same line keys consistently. Computed
    /// on the original event.
    /// </summary>
    private static string KeyOf(LogEvent logEvent)
    {
        // The timestamp is deliberately NOT keyed: repeats differ only in time.
        var builder = new StringBuilder();
        builder.Append(logEvent.MessageTemplate.Text);
        foreach (var (name, value) in logEvent.Properties.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (name == Constants.SourceContextPropertyName)
            {
                continue;
            }
            builder.Append('\u001F').Append(name).Append('=').Append(value.ToString());
        }
        return builder.ToString();
    }

    private void Forget(DateTimeOffset now)
    {
        // Expired keys go first; if the bound still holds, everything goes.
        var expired = _seen.Where(e => now - e.Value.WrittenAt >= RepeatWindow).Select(e => e.Key).ToList();
        foreach (var key in expired)
        {
            _seen.Remove(key);
        }
        if (_seen.Count >= MaxTrackedKeys)
        {
            _seen.Clear();
        }
    }
}
