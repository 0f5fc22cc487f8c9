/*
 * Base for view models that notify listeners only when a stored value really changes; SetProperty
 * compares, assigns, then raises PropertyChanged under the calling property's name.
 */
namespace Lanmedor.Tray.Core.Mvvm;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.ComponentModel;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return false without notifying, so callers can skip follow-up work.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        // Raised after assignment so handlers reading the property see the new value.
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
