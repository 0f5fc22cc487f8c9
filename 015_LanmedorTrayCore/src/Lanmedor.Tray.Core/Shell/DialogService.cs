using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lanmedor.Tray.Core.Mvvm;

namespace Lanmedor.Tray.Core.Shell;

/// <summary>
/// The shell's dialog host: opens a <see cref="DialogViewModel"/> and waits for it
/// to be answered.
/// </summary>
/// <remarks>
/// This one covers dialogs that are part of the shell and therefore want to be
/// drawn by it.
/// </remarks>
public sealed class DialogService : ObservableObject, IDialogService
{
    private readonly List<DialogViewModel> _stack = [];

    /// <inheritdoc/>
    public event EventHandler? Opening;

    /// <summary>
    /// The dialog the host should be showing, or <c>null</c> when there is none.
    /// </summary>
    /// <remarks>
    /// A stack rather than a slot, so one dialog can open over another; only the top
    /// one is ever offered here, so an operator is never working two at once.
    /// </remarks>
    public DialogViewModel? Current => _stack.Count == 0 ? null : _stack[^1];

    /// <inheritdoc/>
    public async Task<bool?> ShowAsync(DialogViewModel dialog, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(dialog);

        var opened = dialog.Open();
        Opening?.Invoke(this, EventArgs.Empty);

        _stack.Add(dialog);
        OnPropertyChanged(nameof(Current));
        try
        {
            // Cancellation dismisses rather than leaving the awaiter waiting on an
            // operator who is no longer there. "Cannot be dismissed" is separate: a
            // busy dialog still has to be able to close when the process asks it to.
            using var registration = cancellationToken.Register(
                static state => ((DialogViewModel)state!).Close(default),
                dialog);

            return await opened.ConfigureAwait(true);
        }
        finally
        {
            _stack.Remove(dialog);
            OnPropertyChanged(nameof(Current));
        }
    }
}
