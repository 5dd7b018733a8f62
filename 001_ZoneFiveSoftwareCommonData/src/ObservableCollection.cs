/*
 * Extends Collection<T> so that each insert, removal, replacement and clear raises
 * CollectionChanged after the change is made. The arguments carry only the items that left, never
 * an index or the new items. A listener therefore must reread the collection to see what arrived.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ZoneFiveSoftware.Common.Data
{
    /// <summary>
    /// A list that raises CollectionChanged when items are added, removed or replaced.
    /// Clearing reports every item as removed.
    /// </summary>
    public class ObservableCollection<T> : Collection<T>
    {
        public event NotifyCollectionChangedEventHandler<T> CollectionChanged;

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs<T>(new T[0]));
        }

        protected override void RemoveItem(int index)
        {
            // Read before removing, because afterwards this index holds the next item.
            T item = this[index];
            base.RemoveItem(index);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs<T>(new T[] { item }));
        }

        protected override void SetItem(int index, T item)
        {
            T oldItem = this[index];
            base.SetItem(index, item);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs<T>(new T[] { oldItem }));
        }

        protected override void ClearItems()
        {
            // Copied first, since after base.ClearItems the collection has nothing left to report.
            List<T> oldItems = new List<T>(this);
            base.ClearItems();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs<T>(oldItems));
        }

        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs<T> e)
        {
            // With no subscribers the event field is null, so raising is skipped.
            if (CollectionChanged != null)
                CollectionChanged(this, e);
        }
    }
}
