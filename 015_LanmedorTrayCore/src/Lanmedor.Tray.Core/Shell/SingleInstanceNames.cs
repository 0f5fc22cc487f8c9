namespace Lanmedor.Tray.Core.Shell;

/// <summary>
/// The names of the tray's per-user single-instance objects, derived from the user's SID: the
/// event a second launch signals and the lock the first launch holds. Both are visible to the
/// current user in the current session only.
/// </summary>
public sealed record SingleInstanceNames(string ActivationEventName, string LockName)
{
    private const string Prefix = "WELVIVEL.ResidentAgent.Tray.";

    /// <summary>The objects are the user's own, in their own session.</summary>
    public static NamedWaitHandleOptions Options { get; } = new() { CurrentUserOnly = true, CurrentSessionOnly = true };

    public static SingleInstanceNames Derive(string userSid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userSid);
        return new SingleInstanceNames(Prefix + userSid + ".Activate", Prefix + userSid + ".Lock");
    }
}

/// <summary>The lock the primary tray of a user holds for its lifetime: a named mutex.</summary>
public sealed class SingleInstanceLock : IDisposable
{
    private readonly Mutex _mutex;
    private int _disposed;

    private SingleInstanceLock(Mutex mutex) => _mutex = mutex;

    /// <summary>The lock, or null when another tray of this user holds it.</summary>
    public static SingleInstanceLock? TryAcquire(SingleInstanceNames names)
    {
        ArgumentNullException.ThrowIfNull(names);
        var mutex = new Mutex(false, names.LockName, SingleInstanceNames.Options, out _);
        try
        {
            if (mutex.WaitOne(TimeSpan.Zero))
            {
                return new SingleInstanceLock(mutex);
            }
        }
        catch (AbandonedMutexException)
        {
            // The previous holder died without releasing it: the lock is now ours.
            return new SingleInstanceLock(mutex);
        }

        mutex.Dispose();
        return null;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
