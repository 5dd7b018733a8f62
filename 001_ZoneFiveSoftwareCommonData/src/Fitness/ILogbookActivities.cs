using System;
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Data;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    public interface ILogbookActivities : IEnumerable<IActivity>
    {
        int Count { get; }

        /// <summary>
        /// Adds a new activity starting at the given time (UTC).
        /// </summary>
        IActivity Add(DateTime utcStart);

        bool Remove(IActivity activity);

        event NotifyCollectionChangedEventHandler<IActivity> CollectionChanged;
    }
}
