namespace Lanmedor.FileContract;

/// <summary>
/// Paces the outbound scan rounds: the next round starts when the change source reports a
/// change, or when the scan interval has passed since the wait began, whichever comes first.
/// A change reported while a round runs is kept, so the round after it starts at once.
/// </summary>
public sealed class ScanScheduler : IDisposable
{
    private readonly IFileChangeSource _changes;
    private readonly TimeSpan _interval;
    private readonly TimeProvider _time;
    private TaskCompletionSource _wake = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public ScanScheduler(IFileChangeSource changes, TimeSpan interval, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(changes);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(interval, TimeSpan.Zero);
        _changes = changes;
        _interval = interval;
        _time = time;
        _changes.Changed += OnChanged;
    }

    /// <summary>Waits for a change or for the scan interval; cancellation ends the wait with its exception.</summary>
    public async Task WaitForNextScanAsync(CancellationToken cancellationToken)
    {
        TaskCompletionSource wake = Volatile.Read(ref _wake);
        using (var delay = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            Task timer = Task.Delay(_interval, _time, delay.Token);
            await Task.WhenAny(wake.Task, timer).ConfigureAwait(false);
            delay.Cancel();
        }

        cancellationToken.ThrowIfCancellationRequested();
        if (wake.Task.IsCompleted)
        {
            // The change is consumed by the round about to run; later ones wake the next wait.
            Interlocked.CompareExchange(ref _wake, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously), wake);
        }
    }

    public void Dispose() => _changes.Changed -= OnChanged;

    private void OnChanged(object? sender, EventArgs e) => Volatile.Read(ref _wake).TrySetResult();
}
