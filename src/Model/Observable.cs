/*
 * Gives the live models one change signal. Set stores and announces a value only when it differs
 * from the old one, then lets a subclass react through Changed. Raise announces a derived property
 * that has no field of its own.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dordatra.Model;

/// <summary>Base for the live models: one small INotifyPropertyChanged, no toolkit dependency.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        if (name != null) Changed(name);
        return true;
    }

    protected virtual void Changed(string name) { }
    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
