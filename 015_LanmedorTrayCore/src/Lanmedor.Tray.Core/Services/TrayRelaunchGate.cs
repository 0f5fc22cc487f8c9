using System.Globalization;
using System.Text;
using Lanmedor.Core;

namespace Lanmedor.Tray.Core.Services;

/// <summary>
/// Decides whether an exit-75 should become a new tray process (Rule 4).
///
/// <para>
/// Two things have to be true together and both are deliberate: only the earliest tray in the
/// session may relaunch, or N open trays would all restart at once on a single refresh button;
/// and at most one relaunch per <see cref="MinimumInterval"/> per session, or a restart command
/// the service names but cannot perform would turn the tray into an icon a person has to kill.
/// The stamp is <b>per session</b> and read under that session's TEMP directory, which the tray
/// just resolved from its own real token — never a client-supplied path.
/// </para>
/// </summary>
public sealed class TrayRelaunchGate
{
    /// <summary>At most one relaunch per this span, measured on the earlier tray's clock.</summary>
    public static readonly TimeSpan MinimumInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// A written stamp is 28 ASCII bytes, so 64 leaves room while bounding how much of an oversized
    /// file is read.
    /// </summary>
    private const long MaxMarkerBytes = 64;
    private readonly IRpFileSystem _fileSystem;
    private readonly TimeProvider _time;
    /// <summary>
    /// 0 until the first claim and never reset, so each gate instance grants at most once.
    /// </summary>
    private int _claimed;

    public TrayRelaunchGate(IRpFileSystem fileSystem, string markerPath, TimeProvider time)
    {
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        ArgumentException.ThrowIfNullOrWhiteSpace(markerPath);
        MarkerPath = markerPath;
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    /// <summary>The session-scoped stamp, under the tray's own resolved TEMP directory.</summary>
    public string MarkerPath { get; }

    /// <summary>
    /// Whether <i>this</i> tray may start a replacement. <c>false</c> means another tray relaunched
    /// first — or the stamp could not be kept durable, which is also the safe answer, because a
    /// failed stamp must never be able to become a loop either.
    /// </summary>
    public async Task<bool> TryClaimAsync(CancellationToken cancellationToken)
    {
        // Exchange lets exactly one concurrent caller see 0; every later or racing call is
        // refused.
        if (Interlocked.Exchange(ref _claimed, 1) != 0)
        {
            return false;
        }
        // One instant is both compared and written, so the stored stamp matches the decision.
        var now = _time.GetUtcNow();
        try
        {
            var last = await ReadLastAsync(cancellationToken).ConfigureAwait(false);
            // Duration() is absolute, so a stamp ahead of the clock also blocks: 3 minutes ahead
            // gives 3 < 10, false. A missing or unparsable stamp counts as no earlier relaunch.
            if (last is { } previous && (now - previous).Duration() < MinimumInterval)
            {
                return false;
            }
            // The stamp is written before true is returned; if writing throws, the catch returns
            // false, so a relaunch never happens without a stamp.
            await WriteMarkerAsync(now, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A stamp we cannot read or make durable is never grounds to relaunch: the rule still
            // holds for the next exit-75, and the tray must not be able to spin in place.
            return false;
        }
    }

    private async Task<DateTimeOffset?> ReadLastAsync(CancellationToken cancellationToken)
    {
        if (!_fileSystem.FileExists(MarkerPath))
        {
            return null;
        }
        var bytes = await _fileSystem.ReadAllBytesAsync(MarkerPath, MaxMarkerBytes, cancellationToken)
            .ConfigureAwait(false);
        // The stored form ends in Z and parses back to the same UTC instant. Anything else yields
        // null.
        return DateTimeOffset.TryParseExact(
            Encoding.UTF8.GetString(bytes).Trim(), "O", CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
                ? parsed
                : null;
    }

    private async Task WriteMarkerAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(MarkerPath);
        if (directory is { Length: > 0 })
        {
            _fileSystem.CreateDirectory(directory);
        }
        var temp = MarkerPath + ".tmp";
        // Seven fraction digits plus a literal Z is the "O" round-trip form for a UTC value, the
        // form ReadLastAsync parses.
        var text = now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
        await _fileSystem.WriteDurableAsync(temp, Encoding.UTF8.GetBytes(text), cancellationToken)
            .ConfigureAwait(false);
        // The stamp is written to a side file and then moved over the marker, so a reader finds
        // either the previous stamp or the complete new one, never a partial write.
        _fileSystem.Move(temp, MarkerPath, overwrite: true);
    }
}
