/*
 * Base for view models. Property setters go through SetProperty, and computed properties that
 * depend on a field are refreshed with NotifyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SelnoNor.App.Infrastructure;

/// <summary>Base for view models: INotifyPropertyChanged with a setter that raises only on a change.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise no event and return false, which lets callers react only to a real
        // change.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Raises one event per name, in the order given.
    /// </summary>
    protected void NotifyChanged(params string[] names)
    {
        foreach (var name in names) OnPropertyChanged(name);
    }
}
