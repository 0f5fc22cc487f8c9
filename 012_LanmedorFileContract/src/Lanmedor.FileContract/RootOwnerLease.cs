using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanmedor.Core;

namespace Lanmedor.FileContract;

/// <summary>
/// In-memory presentation of a heartbeat owner file shared by instances of the same application.
/// Reads, claims, heartbeats and takes over the lease; only one instance owns the root at a time.
/// </summary>
public sealed class RootOwnerLease : IDisposable
{
    /// <summary>Interval between heartbeat writes of an owned lease.</summary>
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Three missed heartbeats make a foreign owner takeoverable. Inclusive from first observation
    /// of that exact (installationId, host, heartbeat) token, independent of host-clock comparisons.
    /// </summary>
    public const int StaleAfterHeartbeats = 3;

    /// <summary>Time after a takeover before the lease counts as owned.</summary>
    public static readonly TimeSpan AcquireSettle = TimeSpan.FromSeconds(10);

    /// <summary>Refusals of <see cref="TakeOverForeignAsync"/>.</summary>
    public static class TakeoverCodes
    {
        /// <summary>A live owner exists — observed elsewhere and checked inside the gate.</summary>
        public const string OwnerAlive = "lease_owner_alive";

        /// <summary>Empty or our own file: no owner to displace.</summary>
        public const string NotForeign = "lease_not_foreign";

        /// <summary>The durable claim could not be published.</summary>
        public const string WriteFailed = "lease_write_failed";
    }

    /// <summary>The lease file name at the layout root.</summary>
    public const string FileName = ".rp-owner.json";

    /// <summary>Schema marker written into the lease.</summary>
    public const string SchemaVersion = "1.0";

    /// <summary>Bounds a foreign lease: over this is unreadable, never read truncated.</summary>
    public const long MaxFileBytes = 4 * 1024;

    private const int MaxIdLength = 64;
    private const int MaxHostLength = 255;

    private readonly IRpFileSystem _fs;
    private readonly TimeProvider _time;
    private readonly string _path;
    private readonly string _tmpPath;
    private readonly string _installationId;
    private readonly string _host;
    private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
    private readonly Lock _observeGate = new Lock();

    // Ownership state, read with a volatile load and published with a volatile store.
    private int _state;

    // Tick-only cursors, guarded by _gate; the heartbeat never decreases.
    private long _heartbeat;
    private DateTimeOffset _lastWriteUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _acquiredAtUtc = DateTimeOffset.MinValue;

    // The only run-loop handshake, under _observeGate. Writers publish complete structs; Observe
    // returns one struct snapshot and never joins _gate, which can block on slow filesystem work.
    private (string InstallationId, string Host, long Heartbeat)? _foreign;
    private DateTimeOffset _foreignSinceUtc;
    private bool _unreadable;

    // Whether the lease path was last seen as a reparse point.
    private bool _reparse;

    /// <summary>Creates the lease for one installation on one host.</summary>
    public RootOwnerLease(FileContractLayout layout, IRpFileSystem fs, TimeProvider time,
        string installationId, string host)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(fs);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentException.ThrowIfNullOrWhiteSpace(installationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(host);

        if (!InstallationIdentity.IsValid(installationId))
        {
            throw new ArgumentException("An installation id is 32 lower-case hex digits.", nameof(installationId));
        }

        _fs = ReparseGuardedFileSystem.Over(fs, layout.Root, layout.DataRoot);
        _time = time;
        _path = Path.Join(layout.Root, FileName);
        // The temp name includes the installation id, so instances never share a temp file.
        _tmpPath = _path + "." + installationId + ".tmp";
        _installationId = installationId;
        // Truncating to 255 matches the Parse limit, so a lease this instance writes always parses
        // back as its own.
        _host = host.Length > MaxHostLength ? host[..MaxHostLength] : host;
    }

    /// <inheritdoc cref="RootOwnership"/>
    public RootOwnership State => (RootOwnership)Volatile.Read(ref _state);

    /// <summary>The only value that lets any supervised writer publish a claim.</summary>
    public bool MayClaim => State == RootOwnership.Owned;

    /// <summary>The stable refusal a non-owner publishes.</summary>
    public string? RefusalCode =>
        State == RootOwnership.OwnedElsewhere ? "root_owned_elsewhere" : null;

    /// <summary>Synchronous missed-heartbeat observation for the run loop.</summary>
    public RootOwnerObservation? Observe()
    {
        DateTimeOffset now = _time.GetUtcNow();
        using Lock.Scope _ = _observeGate.EnterScope();

        if (_unreadable)
        {
            // An unreadable lease is inactive and takeoverable unless its path was a reparse
            // point.
            return new RootOwnerObservation(null, Active: false, TakeoverPossible: !_reparse,
                Token: null);
        }

        (string InstallationId, string Host, long Heartbeat)? foreign = _foreign;
        if (foreign is not (var id, var host, var heartbeat))
        {
            return null;
        }

        // Staleness is measured on this instance's clock from the first sight of the token: 3 × 60
        // s = 180 s. A changed heartbeat restarts it in ForeignAsync.
        var stale = now - _foreignSinceUtc >= HeartbeatInterval * StaleAfterHeartbeats;
        // The token is installationId:heartbeat without the host; TakeOverForeignAsync compares
        // the caller's token with this form.
        return new RootOwnerObservation(host, Active: !stale, TakeoverPossible: stale,
            Token: id + ":" + heartbeat.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Takes over a proven-stale foreign or unreadable lease under <c>_gate</c>; null on success,
    /// else one of the <see cref="TakeoverCodes"/>.
    /// </summary>
    public async Task<string?> TakeOverForeignAsync(string? observedToken, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            DateTimeOffset now = _time.GetUtcNow();
            // The file is re-read under the gate, so the decision rests on its current content
            // rather than on the caller's observation.
            LeaseRead read = await ReadAsync(cancellationToken).ConfigureAwait(false);

            switch (read.Kind)
            {
                case LeaseReadKind.Missing or LeaseReadKind.Ours:
                    return TakeoverCodes.NotForeign;
                // An unreadable lease is taken over only when the caller passed a null token, as
                // Observe reports for it, and the path is no reparse point; otherwise control
                // falls through to the write.
                case LeaseReadKind.Unreadable when observedToken != null || _reparse:
                    return TakeoverCodes.OwnerAlive;
                case LeaseReadKind.Fault:
                    return TakeoverCodes.OwnerAlive;
                case LeaseReadKind.Foreign:
                    var token = read.InstallationId + ":" + read.Heartbeat.ToString(CultureInfo.InvariantCulture);
                    var current = (read.InstallationId ?? string.Empty, read.Host ?? string.Empty, read.Heartbeat);
                    // All three must hold: the token still matches, the recorded triple is
                    // unchanged, and 180 s have passed. Any heartbeat written since the
                    // observation refuses.
                    if (!string.Equals(token, observedToken, StringComparison.Ordinal) || _foreign != current
                        || now - _foreignSinceUtc < HeartbeatInterval * StaleAfterHeartbeats)
                    {
                        return TakeoverCodes.OwnerAlive;
                    }
                    // Carries the heartbeat past the foreign one. For example, foreign 41 and ours
                    // 7 write 42.
                    _heartbeat = Math.Max(_heartbeat, read.Heartbeat);
                    break;
            }

            if (!await TryWriteAsync(now, overwrite: true, cancellationToken).ConfigureAwait(false))
            {
                return TakeoverCodes.WriteFailed;
            }

            lock (_observeGate)
            {
                _foreign = null;
                _unreadable = false;
            }
            // The lease stays Acquiring until AcquireSettle (10 s) has passed; OursAsync then
            // reports Owned.
            _acquiredAtUtc = now;
            Volatile.Write(ref _state, (int)RootOwnership.Acquiring);
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The delay until the next tick: the settle interval while acquiring, else the heartbeat.</summary>
    public TimeSpan NextTickDelay => State == RootOwnership.Acquiring ? AcquireSettle : HeartbeatInterval;

    /// <summary>One read under <c>_gate</c>, then a claim, heartbeat or takeover; publishes the ownership state.</summary>
    public async Task<RootOwnership> TickAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            DateTimeOffset now = _time.GetUtcNow();
            LeaseRead observed = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // A fault gives Unknown, and an unreadable lease falls to the default arm,
            // OwnedElsewhere.
            RootOwnership result = observed.Kind switch
            {
                LeaseReadKind.Fault => RootOwnership.Unknown,
                LeaseReadKind.Missing => await ClaimEmptyAsync(now, cancellationToken).ConfigureAwait(false),
                LeaseReadKind.Ours => await OursAsync(observed.Heartbeat, now, cancellationToken).ConfigureAwait(false),
                LeaseReadKind.Foreign => await ForeignAsync(observed, now, cancellationToken).ConfigureAwait(false),
                _ => RootOwnership.OwnedElsewhere,
            };

            lock (_observeGate)
            {
                // The foreign triple survives only while the file stays foreign; ForeignAsync has
                // already recorded it.
                if (observed.Kind != LeaseReadKind.Foreign)
                {
                    _foreign = null;
                }
                _unreadable = observed.Kind == LeaseReadKind.Unreadable;
            }
            Volatile.Write(ref _state, (int)result);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose() => _gate.Dispose();

    private async Task<RootOwnership> OursAsync(long heartbeat, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // The heartbeat never moves backwards, even if the file shows an older value.
        _heartbeat = Math.Max(_heartbeat, heartbeat);
        // No heartbeat is written within 10 s of acquiring.
        if (now - _acquiredAtUtc < AcquireSettle)
        {
            return RootOwnership.Acquiring;
        }

        // Writes once 60 s have passed since the last successful write.
        if (now - _lastWriteUtc >= HeartbeatInterval)
        {
            // A failed write keeps Owned. Acquiring reappears only at the next takeover outcome.
            await TryWriteAsync(now, overwrite: true, cancellationToken).ConfigureAwait(false);
        }
        return RootOwnership.Owned;
    }

    private async Task<RootOwnership> ForeignAsync(LeaseRead observed, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var candidate = (observed.InstallationId ?? string.Empty, observed.Host ?? string.Empty, observed.Heartbeat);
        lock (_observeGate)
        {
            // The since-time resets only when the triple changes. A repeated identical token keeps
            // the first observation time.
            if (_foreign != candidate)
            {
                _foreign = candidate;
                _foreignSinceUtc = now;
            }
        }

        // Only a stale lease written from this host is taken over by the tick.
        var sameHost = string.Equals(observed.Host, _host, StringComparison.OrdinalIgnoreCase);
        var stale = now - _foreignSinceUtc >= HeartbeatInterval * StaleAfterHeartbeats;
        // A lease from another host is never taken over here, only through TakeOverForeignAsync.
        if (!sameHost || !stale)
        {
            return RootOwnership.OwnedElsewhere;
        }

        lock (_observeGate)
        {
            _foreign = null;
        }
        return await TakeOverAsync(observed.Heartbeat, now, cancellationToken).ConfigureAwait(false);
    }

    private async Task<RootOwnership> ClaimEmptyAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        // A failed claim leaves the state Unknown.
        return await TryWriteAsync(now, overwrite: false, cancellationToken).ConfigureAwait(false) ? RootOwnership.Owned : RootOwnership.Unknown;
    }

    private async Task<RootOwnership> TakeOverAsync(long previousHeartbeat, DateTimeOffset now, CancellationToken cancellationToken)
    {
        _heartbeat = Math.Max(_heartbeat, previousHeartbeat);
        if (!await TryWriteAsync(now, overwrite: true, cancellationToken).ConfigureAwait(false))
        {
            return RootOwnership.Unknown;
        }

        _acquiredAtUtc = now;
        return RootOwnership.Acquiring;
    }

    /// <summary>
    /// Writes under <c>_gate</c>; false and a deleted temp on a filesystem fault. <paramref name="overwrite"/>
    /// false keeps an existing file, the empty claim's lost-race guard.
    /// </summary>
    private async Task<bool> TryWriteAsync(DateTimeOffset now, bool overwrite, CancellationToken cancellationToken)
    {
        var lease = new RootOwnerLeaseV1
        {
            SchemaVersion = SchemaVersion,
            InstallationId = _installationId,
            Host = _host,
            Heartbeat = _heartbeat + 1,
            WrittenAtUtc = now.UtcDateTime,
        };
        try
        {
            await _fs.WriteDurableAsync(_tmpPath,
                JsonSerializer.SerializeToUtf8Bytes(lease, RootOwnerLeaseJsonContext.Default.RootOwnerLeaseV1),
                cancellationToken).ConfigureAwait(false);
            // Writing to the temp file and then moving it replaces the lease path in one move
            // rather than writing it in place.
            _fs.Move(_tmpPath, _path, overwrite);
        }
        catch (Exception ex) when (FileFaultClassifier.TryClassify(ex, out _))
        {
            // The temp path is keyed on the installation id and outlives one run, so it is removed.
            AtomicFile.TryDelete(_fs, _tmpPath);
            return false;
        }

        _heartbeat = lease.Heartbeat;
        _lastWriteUtc = now;
        return true;
    }

    private async Task<LeaseRead> ReadAsync(CancellationToken cancellationToken)
    {
        byte[] bytes;
        try
        {
            if (!_fs.FileExists(_path))
            {
                return new LeaseRead(LeaseReadKind.Missing);
            }

            // A reparse point in place of the lease is never followed; it reads as unreadable.
            _reparse = _fs.IsReparsePoint(_path);
            if (_reparse)
            {
                return new LeaseRead(LeaseReadKind.Unreadable);
            }

            // Reads at most 4 KiB; a larger file throws FileTooLargeException and reads as
            // Unreadable.
            bytes = await _fs.ReadAllBytesSharedAsync(_path, MaxFileBytes, cancellationToken).ConfigureAwait(false);
        }
        catch (FileTooLargeException)
        {
            return new LeaseRead(LeaseReadKind.Unreadable);
        }
        catch (FileNotFoundException)
        {
            // A file removed between the check and the read is Missing.
            return new LeaseRead(LeaseReadKind.Missing);
        }
        catch (Exception ex) when (FileFaultClassifier.TryClassify(ex, out _))
        {
            return new LeaseRead(LeaseReadKind.Fault);
        }

        RootOwnerLeaseV1? parsed = Parse(bytes);
        if (parsed is null)
        {
            return new LeaseRead(LeaseReadKind.Unreadable);
        }

        // Ours needs the same installation id (ordinal) and host (case-insensitive). The same id
        // under another host reads as foreign.
        var ours = string.Equals(parsed.InstallationId, _installationId, StringComparison.Ordinal)
            && string.Equals(parsed.Host, _host, StringComparison.OrdinalIgnoreCase);
        return new LeaseRead(ours ? LeaseReadKind.Ours : LeaseReadKind.Foreign,
            parsed.InstallationId, parsed.Host, parsed.Heartbeat);
    }

    private static RootOwnerLeaseV1? Parse(ReadOnlySpan<byte> utf8Json)
    {
        RootOwnerLeaseV1? lease;
        try
        {
            lease = JsonSerializer.Deserialize(utf8Json, RootOwnerLeaseJsonContext.Default.RootOwnerLeaseV1);
        }
        catch (JsonException)
        {
            return null;
        }

        // Ids over 64 characters, hosts over 255, a negative heartbeat, missing fields or a JSON
        // null all read as Unreadable.
        return lease is
        {
            InstallationId: { Length: > 0 and <= MaxIdLength },
            Host: { Length: > 0 and <= MaxHostLength },
            Heartbeat: >= 0,
        }
            ? lease
            : null;
    }

    private readonly record struct LeaseRead(LeaseReadKind Kind, string? InstallationId = null,
        string? Host = null, long Heartbeat = 0);

    private enum LeaseReadKind
    {
        Missing,
        Ours,
        Foreign,
        Unreadable,
        Fault,
    }
}
