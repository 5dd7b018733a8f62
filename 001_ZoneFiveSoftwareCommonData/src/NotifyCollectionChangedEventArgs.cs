using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace ZoneFiveSoftware.Common.Data
{
    public delegate void NotifyCollectionChangedEventHandler<T>(object sender, NotifyCollectionChangedEventArgs<T> e);

    /// <summary>
    /// Tells what changed in a collection: the items added (NewItems) and the items removed (OldItems).
    /// </summary>
    public class NotifyCollectionChangedEventArgs<T> : EventArgs
    {
        public NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action, IList<T> newItems, IList<T> oldItems)
        {
            this.action = action;
            this.newItems = newItems ?? new List<T>();
            this.oldItems = oldItems ?? new List<T>();
        }

        public NotifyCollectionChangedAction Action
        {
            get { return action; }
        }

        public IList<T> NewItems
        {
            get { return newItems; }
        }

        public IList<T> OldItems
        {
            get { return oldItems; }
        }

        #region Fields
        private NotifyCollectionChangedAction action;
        private IList<T> newItems;
        private IList<T> oldItems;
        #endregion
    }
}
