/*
 * Base class for view models and bindable rows: raises PropertyChanged for a property, and
 * SetField stores a new value and raises the event only when the value actually changed.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace IXNENO.UI.Mvvm;

/// <summary>Minimal INotifyPropertyChanged implementation for bindable objects.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    /// <inheritdoc />
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>Raises PropertyChanged for <paramref name="propertyName"/> (the caller's name by default).</summary>
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Stores <paramref name="value"/> in <paramref name="field"/> and raises PropertyChanged.
    /// Returns false, and raises nothing, when the value is equal to the current one.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
