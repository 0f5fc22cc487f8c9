/*
 * Runs an async delegate as a WPF command, blocking a second run while one is in progress.
 * Failures go to the fault reporter, except cancellation once its lifetime token is cancelled.
 */
namespace Lanmedor.Tray.Core.Mvvm;

using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<CancellationToken, Task> _execute;
    private readonly IFaultReporter _faults;
    private readonly Func<bool>? _canExecute;
    private bool _isRunning;

    public AsyncRelayCommand(Func<CancellationToken, Task> execute, IFaultReporter faults, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _faults = faults ?? throw new ArgumentNullException(nameof(faults));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool IsRunning => _isRunning;

    /// <summary>
    /// A command that is still running reports false whatever the predicate would say.
    /// </summary>
    public bool CanExecute(object? parameter) => !_isRunning && (_canExecute?.Invoke() ?? true);

    /// <summary>
    /// The task is discarded, and ExecuteAsync catches errors from the delegate itself.
    /// </summary>
    public void Execute(object? parameter) => _ = ExecuteAsync();

    public async Task ExecuteAsync()
    {
        if (!CanExecute(null))
        {
            return;
        }

        // Setting the flag before the first await keeps a second Execute from starting the
        // delegate again.
        _isRunning = true;
        NotifyCanExecuteChanged();
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the reset and event below
            // run there.
            await _execute(_faults.Lifetime).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_faults.Lifetime.IsCancellationRequested)
        {
            // The lifetime was cancelled on shutdown; that is not a fault to report.
        }
        catch (Exception exception)
        {
            _faults.Report(exception);
        }
        finally
        {
            // The flag is cleared even after a fault, so the command can run again.
            _isRunning = false;
            NotifyCanExecuteChanged();
        }
    }

    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
