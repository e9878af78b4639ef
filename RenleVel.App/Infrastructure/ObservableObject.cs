using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RenleVel.App.Infrastructure;

/// <summary>The base of every view model: raises <see cref="PropertyChanged"/> for the bindings.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Stores <paramref name="value"/> and tells the bindings; false when nothing changed.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise nothing, so setters that chain extra Raise calls only do so on a real
        // change.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        // An empty name tells WPF that every property of the object may have changed.
        Raise(name ?? "");
        return true;
    }

    /// <summary>Tells the bindings that <paramref name="propertyName"/> has a new value.</summary>
    protected void Raise(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
