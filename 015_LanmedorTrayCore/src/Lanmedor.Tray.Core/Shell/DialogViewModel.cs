using System;
using System.Threading.Tasks;
using Lanmedor.Tray.Core.Mvvm;

namespace Lanmedor.Tray.Core.Shell;

/// <summary>
/// A dialog drawn by the shell itself, as opposed to the modal OS message boxes
/// some dialogs are.
/// </summary>
public abstract class DialogViewModel : ObservableObject
{
    private TaskCompletionSource<bool?>? _completion;

    /// <summary>
    /// Whether the dialog is showing.
    /// </summary>
    public bool IsOpen => _completion is { Task.IsCompleted: false };

    /// <summary>
    /// Whether a dismissal is honored. Derived dialogs return false while their
    /// action is running, so a dialog in motion cannot be walked away from.
    /// </summary>
    public virtual bool CanDismiss => true;

    /// <summary>
    /// Closes the dialog and completes the awaiter of <see cref="IDialogService.ShowAsync"/>.
    /// </summary>
    /// <param name="result">True/false are the two ways a dialog is answered; null is dismissal.</param>
    public void Close(bool? result = null)
    {
        if (_completion?.TrySetResult(result) is true)
        {
            OnPropertyChanged(nameof(IsOpen));
        }
    }

    /// <summary>Dismisses the dialog, if it allows it.</summary>
    public void Dismiss()
    {
        if (CanDismiss)
        {
            Close(null);
        }
    }

    internal Task<bool?> Open()
    {
        if (IsOpen)
        {
            throw new InvalidOperationException("This dialog is already open.");
        }

        _completion = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
        OnPropertyChanged(nameof(IsOpen));
        return _completion.Task;
    }
}
