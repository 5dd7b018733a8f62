using System;
using System.Collections.Generic;

namespace ZoneFiveSoftware.Common.Data
{
    /// <summary>
    /// A sequence of values with the time of each, in increasing succession.
    /// </summary>
    public interface ITimeDataSeries<T> : IEnumerable<ITimeValueEntry<T>>
    {
        /// <summary>
        /// The number of points in this series.
        /// </summary>
        int Count { get; }

        DateTime StartTime { get; }

        uint TotalElapsedSeconds { get; }

        bool AllowMultipleAtSameTime { get; }

        ITimeValueEntry<T> this[int index] { get; }

        void Add(DateTime time, T value);

        void RemoveAt(int index);

        DateTime EntryDateTime(ITimeValueEntry<T> entry);

        ITimeValueEntry<T> GetInterpolatedValue(DateTime time);

        IEnumerable<T> GetValueEnumerator();
    }
}
