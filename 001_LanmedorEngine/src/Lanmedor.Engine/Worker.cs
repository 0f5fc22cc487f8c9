using Lanmedor.Contracts;
using Lanmedor.Core;
using Lanmedor.Ipc;
using Lanmedor.Settings;

namespace Lanmedor.Engine;

/// <summary>
/// The engine's secret store (Connect custody, concept.md §14.3): holds the
/// process-owned CURRENT origin-bound variant over the inner store and
/// delegates every read and write to it. <see cref="Rebind"/> swaps in a
/// new variant for another server origin; each call reads the current
/// variant once, so a call never straddles a rebind.
/// </summary>
internal sealed class EngineSecretStore : ISecretStore
{
    private readonly ISecretStore _inner;

    // The process-owned CURRENT variant (ISecretStore.Rebind): reads and
    // writes both answer to it; it is swapped atomically on rebind.
    private OriginBoundSecretStore _current;

    public EngineSecretStore(ISecretStore inner)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        // Until the first Rebind, calls go to a variant bound to no server origin.
        _current = new OriginBoundSecretStore(inner, serverBaseUrl: null);
    }

    public string? Origin => Volatile.Read(ref _current).Origin;

    /// <summary>
    /// Volatile.Write publishes a fully built variant, so readers never see one half constructed.
    /// Calls already under way keep the variant they read.
    /// </summary>
    public void Rebind(string? serverBaseUrl)
        => Volatile.Write(ref _current, new OriginBoundSecretStore(_inner, serverBaseUrl));

    /// <summary>
    /// Reading once per call pins the whole operation, including its await, to one origin even if a
    /// rebind happens meanwhile.
    /// </summary>
    public Task<KeyBinding> GetBindingAsync(string companyId, CancellationToken cancellationToken)
        => Volatile.Read(ref _current).GetBindingAsync(companyId, cancellationToken);

    public Task<SecretString?> GetAsync(string companyId, CancellationToken cancellationToken)
        => Volatile.Read(ref _current).GetAsync(companyId, cancellationToken);

    public Task SetAsync(string companyId, SecretString secret, CancellationToken cancellationToken)
        => Volatile.Read(ref _current).SetAsync(companyId, secret, cancellationToken);

    public Task DeleteAsync(string companyId, CancellationToken cancellationToken)
        => Volatile.Read(ref _current).DeleteAsync(companyId, cancellationToken);
}
