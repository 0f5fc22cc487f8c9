using System;
using Lanmedor.FileContract;

namespace Lanmedor.Engine;

/// <summary>
/// The engine's reason to run again: a change reported by the watcher, or an explicit wake.
/// Both raise the same <see cref="Changed" /> event; nothing in it decides or changes anything.
/// </summary>
internal sealed class WakeSignal : IFileChangeSource, IDisposable
{
  private readonly IFileChangeSource _watcher;

  public WakeSignal(IFileChangeSource watcher)
  {
    _watcher = watcher;
    if (_watcher is not null)
      _watcher.Changed += OnWatcher;
  }

  public event EventHandler Changed;

  public void Wake()
  {
    Changed?.Invoke(this, EventArgs.Empty);
  }

  public void Dispose()
  {
    if (_watcher is not null)
    {
      _watcher.Changed -= OnWatcher;
      ((IDisposable)_watcher).Dispose();
    }
  }

  private void OnWatcher(object sender, EventArgs e)
  {
    Changed?.Invoke(this, EventArgs.Empty);
  }
}
