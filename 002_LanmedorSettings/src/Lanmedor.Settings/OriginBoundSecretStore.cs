using Lanmedor.Core;

namespace Lanmedor.Settings;

/// <summary>
/// Stores a key entry keyed by server ORIGIN as well as company ADR-0168. The binding
/// lives in the stored key entry itself, so origin changes and key rotation are one
/// atomic CAS and a backup/restore replays together — no independent entry to forget.
/// </summary>
public sealed class OriginBoundSecretStore(ISecretStore inner, string? serverBaseUrl) : ISecretStore
{
    private readonly ISecretStore _inner = inner ?? throw new ArgumentNullException(nameof(inner));

    public string? Origin { get; } = KeyOriginBinding.OriginOf(serverBaseUrl);

    public async Task<KeyBinding> GetBindingAsync(string companyId, CancellationToken cancellationToken)
    {
        var stored = await _inner.GetAsync(companyId, cancellationToken).ConfigureAwait(false);
        if (stored is null)
        {
            return new KeyBinding(KeyBindingState.Missing, null);
        }
        if (!KeyOriginBinding.TryOpen(stored, out var origin, out var key))
        {
            // Legacy/unset/corrupt: never silently treat as bound (never unguarded/worse-than-before).
            return new KeyBinding(KeyBindingState.Unbound, null);
        }
        return Origin is not null && string.Equals(origin, Origin, StringComparison.Ordinal)
            ? new KeyBinding(KeyBindingState.Bound, key)
            : new KeyBinding(KeyBindingState.OriginMismatch, null);
    }

    public async Task<SecretString?> GetAsync(string companyId, CancellationToken cancellationToken)
        => (await GetBindingAsync(companyId, cancellationToken).ConfigureAwait(false)).Key;

    public Task SetAsync(string companyId, SecretString secret, CancellationToken cancellationToken)
    {
        var origin = Origin ?? throw new InvalidOperationException("key_server_unset");
        return _inner.SetAsync(companyId, KeyOriginBinding.Seal(origin, secret), cancellationToken);
    }

    public Task DeleteAsync(string companyId, CancellationToken cancellationToken)
        => _inner.DeleteAsync(companyId, cancellationToken);
}
