namespace Lanmedor.Api.Transport;

/// <summary>
/// The shared transport conductor: a progress sink AMBIENT to the calling async flow. Every
/// byte-moving site — such as the counting request content's slice writes and the rate limiter's
/// wait slices — reports after each transferred unit. The ambient flows down awaits; <see
/// cref="AsyncLocal{T}"/> is copied into child tasks created after it was set, but a value set
/// inside a child task does not flow back to its caller.
/// </summary>
public static class TransferProgress
{
    /// <summary>
    /// AsyncLocal gives each concurrent async flow its own sink.
    /// </summary>
    private static readonly AsyncLocal<Action?> Current = new();

    /// <summary>
    /// Installs <paramref name="onProgress"/> as the ambient sink for this async flow; dispose to
    /// restore the prior one.
    /// </summary>
    public static IDisposable Observe(Action onProgress)
    {
        ArgumentNullException.ThrowIfNull(onProgress);
        // Scope captures the prior sink. Nested scopes must be disposed in reverse order, or an
        // outdated sink is restored.
        return new Scope(onProgress);
    }

    /// <summary>
    /// Suppresses the ambient sink for this async flow; dispose to restore the prior one.
    /// </summary>
    public static IDisposable Suppress() => new Scope(null);

    /// <summary>Site-side: report one transferred unit through the ambient sink.</summary>
    internal static void Report() => Current.Value?.Invoke();

    private sealed class Scope : IDisposable
    {
        private readonly Action? _previous;

        public Scope(Action? sink)
        {
            _previous = Current.Value;
            Current.Value = sink;
        }

        public void Dispose() => Current.Value = _previous;
    }
}
