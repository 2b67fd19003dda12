/*
 * Bindable rows call Set in their setters, which stores a value and raises PropertyChanged under
 * the caller's member name only when the default equality comparer finds it different.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TalnoVio.Desktop;

/// <summary>Base of the bindable rows: raises PropertyChanged when a value really changes.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An equal value returns false, so a caller can skip follow-up work.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name!);
        return true;
    }
}
