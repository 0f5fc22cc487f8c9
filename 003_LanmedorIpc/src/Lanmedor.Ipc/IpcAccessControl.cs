namespace Lanmedor.Ipc;

/// <summary>
/// The pipe's shared access state: the authorization policy and audit, the per-caller rate limit,
/// the bounded set of connections still waiting for their first frame (the oldest is closed once
/// more than <see cref="IpcProtocol.MaxPendingConnections"/> wait), the per-caller connection cap
/// (<see cref="IpcProtocol.MaxConnectionsPerCaller"/>) and the subscribed trays.
/// </summary>
public sealed class IpcAccessControl
{
    private readonly Lock _gate = new();
    private readonly LinkedList<Action> _pending = new();
    private readonly List<Admission> _admitted = [];

    public IpcAccessControl(IRpAuthorizationPolicy policy, AuthorizationAudit audit, TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(audit);
        Policy = policy;
        Audit = audit;
        RateLimiter = new PerCallerRateLimiter(time ?? TimeProvider.System);
    }

    public IRpAuthorizationPolicy Policy { get; }

    public AuthorizationAudit Audit { get; }

    /// <summary>The window the <c>*RateLimited</c> rules draw from.</summary>
    public PerCallerRateLimiter RateLimiter { get; }

    /// <summary>
    /// Registers a connection that has not sent its first frame; disposing the result ends the
    /// registration. Past the pending ceiling the oldest registration is closed from outside.
    /// </summary>
    public IDisposable EnterPending(Action closeFromOutside)
    {
        ArgumentNullException.ThrowIfNull(closeFromOutside);
        LinkedListNode<Action> node;
        Action? reaped = null;
        using (_gate.EnterScope())
        {
            node = _pending.AddLast(closeFromOutside);
            if (_pending.Count > IpcProtocol.MaxPendingConnections && _pending.First is { } oldest)
            {
                _pending.Remove(oldest);
                reaped = oldest.Value;
            }
        }

        reaped?.Invoke();
        return new Release(() =>
        {
            using (_gate.EnterScope())
            {
                if (node.List is not null)
                {
                    _pending.Remove(node);
                }
            }
        });
    }

    /// <summary>
    /// Claims one of the caller's connection slots; null when the caller already holds
    /// <see cref="IpcProtocol.MaxConnectionsPerCaller"/>. Disposing the result frees the slot.
    /// </summary>
    public IDisposable? TryAdmit(CallerPrincipal? principal, Action close)
    {
        ArgumentNullException.ThrowIfNull(close);
        var key = principal?.UserSid ?? PerCallerRateLimiter.AnonymousKey;
        using (_gate.EnterScope())
        {
            if (_admitted.Count(a => string.Equals(a.Key, key, StringComparison.Ordinal)) >= IpcProtocol.MaxConnectionsPerCaller)
            {
                return null;
            }

            var admission = new Admission(this, key, principal);
            _admitted.Add(admission);
            return admission;
        }
    }

    /// <summary>Marks the connection holding <paramref name="admission"/> as a subscribed tray.</summary>
    public void MarkSubscribed(IDisposable? admission)
    {
        if (admission is Admission held)
        {
            held.Subscribed = true;
        }
    }

    /// <summary>The sessions and users of the connections that subscribed and are still open.</summary>
    public IReadOnlyList<SubscribedTray> SubscribedTrays()
    {
        using (_gate.EnterScope())
        {
            return
            [
                .. _admitted
                    .Where(a => a.Subscribed && a.Principal?.SessionId is not null)
                    .Select(a => new SubscribedTray(a.Principal!.SessionId!.Value, a.Principal.UserSid))
                    .Distinct(),
            ];
        }
    }

    private sealed class Admission(IpcAccessControl owner, string key, CallerPrincipal? principal) : IDisposable
    {
        public string Key { get; } = key;

        public CallerPrincipal? Principal { get; } = principal;

        public bool Subscribed { get; set; }

        public void Dispose()
        {
            using (owner._gate.EnterScope())
            {
                owner._admitted.Remove(this);
            }
        }
    }

    private sealed class Release(Action release) : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0)
            {
                release();
            }
        }
    }
}
