using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using Lanmedor.Tray.Core.Shell;

namespace Lanmedor.Tray;

/// <summary>
/// The same-user single-instance guard.
/// </summary>
/// <remarks>
/// Created before the WPF application is.<br />
/// Two per-user kernel objects, both derived from the launching user's token SID by
/// Lanmedor.Tray.Core.Shell.SingleInstanceNames: an event the second launch signals
/// and a lock the first launch holds for its lifetime. The lock elects the primary.
/// </remarks>
internal sealed class SingleInstanceGuard : IDisposable
{
    readonly EventWaitHandle _activation;
    readonly SingleInstanceLock _lock;
    RegisteredWaitHandle? _registration;
    int _disposed;

    SingleInstanceGuard(EventWaitHandle activation, SingleInstanceLock instanceLock)
    {
        _activation = activation;
        _lock = instanceLock;
    }

    /// <returns>True when no tray of this user runs and this one is the primary.</returns>
    /// <param name="guard">The owned guard when the result is True; null otherwise.</param>
    /// <param name="activateRunning">Wake the tray that runs when there is one.</param>
    public static bool TryBecomePrimary(bool activateRunning, out SingleInstanceGuard? guard)
    {
        guard = null;
        EventWaitHandle? activation = null;
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            string userSid = identity.User?.Value ?? throw new InvalidOperationException("The current token has no user SID.");
            SingleInstanceNames names = SingleInstanceNames.Derive(userSid);
            activation = new EventWaitHandle(
                false, EventResetMode.AutoReset, names.ActivationEventName, SingleInstanceNames.Options, out _);

            SingleInstanceLock? instanceLock = SingleInstanceLock.TryAcquire(names);
            if (instanceLock is null)
            {
                // Another tray of this user runs - it is the primary, so wake it up; a tray
                // launched at login must not drag the window forward.
                if (activateRunning)
                    activation.Set();
                activation.Dispose();
                return false;
            }

            guard = new SingleInstanceGuard(activation, instanceLock);
            return true;
        }
        catch (Exception exception) when
            (exception is WaitHandleCannotBeOpenedException or
                UnauthorizedAccessException or System.IO.IOException)
        {
            // The objects exist under that name but are not ours, or a query failed: do not
            // hold a second agent back - start without the guard.
            activation?.Dispose();
            Trace.TraceWarning("Resident Agent tray: the single-instance objects are not ours ({0}); starting without the guard", exception.GetType().Name);
            return true;
        }
    }

    /// <summary>Registers the callback the activation event fires.</summary>
    /// <param name="onActivate">Invoked on a thread pool thread; the WPF side marshals to the Dispatcher.</param>
    public void Listen(Action onActivate)
    {
        ArgumentNullException.ThrowIfNull(onActivate);
        if (_registration is not null)
            return;
        _registration = ThreadPool.RegisterWaitForSingleObject(
            _activation,
            (_, _) => onActivate(),
            state: null,
            Timeout.Infinite,
            executeOnlyOnce: false);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _registration?.Unregister(null);
        _activation.Dispose();
        _lock.Dispose();
    }
}
