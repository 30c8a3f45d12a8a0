using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;

namespace RalmeRo.App.Services;

/// <summary>
/// An ObservableCollection that can add a batch of items in one notification
/// (NotifyCollectionChangedAction.Reset) instead of one per item.
/// </summary>
public sealed class RangeObservableCollection<T> : ObservableCollection<T>
{
    public RangeObservableCollection(IEnumerable<T> items) : base(items) { }

    public void AddRange(IEnumerable<T> items)
    {
        // Throws if a CollectionChanged handler is still running, the same guard the single Add
        // uses.
        CheckReentrancy();
        var any = false;
        foreach (var it in items)
        {
            // Writes to the inner list directly, so no per-item events are raised.
            Items.Add(it);
            any = true;
        }
        // An empty batch raises nothing. Reset makes bound views reload everything once.
        if (any)
        {
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
