/*
 * An indexed list of value ranges that can be enumerated, extended and cleared.
 */
using System.Collections.Generic;

namespace ZoneFiveSoftware.Common.Data
{
    public interface IValueRangeSeries<T> : IEnumerable<IValueRange<T>>
    {
        int Count { get; }

        IValueRange<T> this[int index] { get; }

        void Add(IValueRange<T> range);

        void Clear();
    }
}
