/*
 * The logbook's equipment collection: Add takes no arguments, Remove returns a bool, and
 * CollectionChanged reports changes.
 */
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Data;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    public interface ILogbookEquipment : IEnumerable<IEquipmentItem>
    {
        int Count { get; }

        IEquipmentItem Add();

        bool Remove(IEquipmentItem item);

        event NotifyCollectionChangedEventHandler<IEquipmentItem> CollectionChanged;
    }
}
