/*
 * Base for models and view models: raises PropertyChanged, and SetProperty stores a value and
 * announces it only when it differs from the stored one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MeltaVik.Core;

/// <summary>Base for models and view models that raise PropertyChanged.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
