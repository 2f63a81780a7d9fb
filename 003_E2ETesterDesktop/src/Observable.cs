using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace E2ETester.Desktop;

/// <summary>Base of the view models: raises PropertyChanged for bound properties.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Stores the value and announces it only when it differs, so callers can tell a real change
    /// from a repeated assignment by the result.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Changed(name);
        return true;
    }

    protected void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
