using System.ComponentModel;
using Lanmedor.Tray.Core.Mvvm;

namespace Lanmedor.Tray.Core.Services;

/// <summary>
/// Decides, in one place, whether the caller may manage. A command over a service write is
/// exposed through this — never bound bare, because a bare command would enable exactly where
/// a legacy or unidentified service owns every company, which is the lie the handshake exists
/// to stop.
/// </summary>
public sealed class WriteGate
{
    private readonly ServiceStateSource _state;
    /// <summary>
    /// Weak references keep the gate from holding commands alive that their owners dropped.
    /// </summary>
    private readonly List<WeakReference<AsyncRelayCommand>> _commands = [];

    public WriteGate(ServiceStateSource state)
    {
        ArgumentNullException.ThrowIfNull(state);
        _state = state;
        // The handler is never removed, so the state source keeps this gate alive as long as the
        // source itself lives.
        _state.PropertyChanged += OnStateChanged;
    }

    /// <summary>Raised whenever the handshake settles, so window code can sync its own buttons.</summary>
    public event EventHandler? Changed;

    /// <summary>Whether the current caller may perform writes at all.</summary>
    public bool CanManage => _state.Access.CanManage;

    /// <summary>
    /// A command whose canExecute also requires <paramref name="canExecute"/>; <c>null</c> means
    /// the write gate alone decides.
    /// </summary>
    public AsyncRelayCommand Command(
        Func<CancellationToken, Task> execute, IFaultReporter faults, Func<bool>? canExecute = null) =>
        Track(new AsyncRelayCommand(execute, faults, () => CanManage && (canExecute?.Invoke() ?? true)));

    /// <summary>Whether the caller may read suspends, enrollment, test mode and settings.</summary>
    public bool CanAdminister => _state.Access.CanAdminister;

    /// <summary>A command over the administrator writes the service gates with <c>PolicyWrite</c>.</summary>
    public AsyncRelayCommand AdminCommand(
        Func<CancellationToken, Task> execute, IFaultReporter faults, Func<bool>? canExecute = null) =>
        Track(new AsyncRelayCommand(execute, faults, () => CanAdminister && (canExecute?.Invoke() ?? true)));

    /// <summary>
    /// A command over one company's own suspend: the installation grant or that company's own
    /// management grant.
    /// </summary>
    public AsyncRelayCommand CompanyCommand(
        string? companyId, Func<CancellationToken, Task> execute, IFaultReporter faults) =>
        Track(new AsyncRelayCommand(execute, faults, () => _state.Access.CanManageCompany(companyId)));

    private AsyncRelayCommand Track(AsyncRelayCommand command)
    {
        // Dead entries are pruned on every add, so the list grows only with commands still alive.
        _commands.RemoveAll(w => !w.TryGetTarget(out _));
        _commands.Add(new WeakReference<AsyncRelayCommand>(command));
        return command;
    }

    /// <summary>A fresh handshake: make every gate command re-ask its canExecute.</summary>
    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only an Access change re-evaluates the commands; other properties neither notify them
        // nor raise Changed.
        if (e.PropertyName != nameof(ServiceStateSource.Access))
        {
            return;
        }
        // Iterating a copy keeps the loop valid if a CanExecuteChanged handler creates a command
        // and Track changes the list.
        foreach (var reference in _commands.ToArray())
        {
            if (reference.TryGetTarget(out var command))
            {
                command.NotifyCanExecuteChanged();
            }
        }
        _commands.RemoveAll(w => !w.TryGetTarget(out _));
        // Changed fires only after every live command has been told to re-ask, so window code sees
        // settled state.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
