using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DomeSim.Core.Configuration;

/// <summary>
/// Base of every bindable model. <see cref="DescendantChanged"/> fires on any change to this object
/// or to a child object or collection item it tracks, so an owner can react to deep edits.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    /// <inheritdoc/>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised by <see cref="Set{T}"/> and by every change inside a tracked child.</summary>
    public event EventHandler? DescendantChanged;

    /// <summary>Stores the value and notifies; false when it was unchanged.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        OnDescendantChanged();
        return true;
    }

    /// <summary>Raises PropertyChanged for <paramref name="name"/> alone.</summary>
    protected void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private void OnDescendantChanged() => DescendantChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>Passes the child's changes on as this object's own.</summary>
    protected T Track<T>(T child) where T : ObservableObject
    {
        child.DescendantChanged += (_, _) => OnDescendantChanged();
        return child;
    }

    /// <summary>Passes changes of the collection and of the items in it on as this object's own.</summary>
    protected ObservableCollection<T> TrackItems<T>(ObservableCollection<T> items) where T : ObservableObject
    {
        items.CollectionChanged += (_, e) =>
        {
            foreach (T item in e.OldItems ?? Array.Empty<T>()) item.DescendantChanged -= OnItemChanged;
            foreach (T item in e.NewItems ?? Array.Empty<T>()) item.DescendantChanged += OnItemChanged;
            OnDescendantChanged();
        };
        return items;
    }

    private void OnItemChanged(object? sender, EventArgs e) => OnDescendantChanged();
}
