using System;
using System.Collections.Generic;

namespace ZoneFiveSoftware.Common.Data
{
    public delegate void NotifyCollectionChangedEventHandler<T>(object sender, NotifyCollectionChangedEventArgs<T> e);

    /// <summary>
    /// Tells what changed in a collection: the items removed (OldItems), empty when items were only added.
    /// </summary>
    public class NotifyCollectionChangedEventArgs<T> : EventArgs
    {
        public NotifyCollectionChangedEventArgs(IList<T> oldItems)
        {
            this.oldItems = oldItems;
        }

        public IList<T> OldItems
        {
            get { return oldItems; }
        }

        #region Fields
        private IList<T> oldItems;
        #endregion
    }
}
