/*
 * Wraps a List of ranges behind IValueRangeSeries. Count, the indexer, Add and Clear pass straight
 * to the list. Ranges therefore keep insertion order and may repeat or be null, and a bad index
 * throws the list's ArgumentOutOfRangeException.
 */
using System.Collections;
using System.Collections.Generic;

namespace ZoneFiveSoftware.Common.Data
{
    /// <summary>
    /// A list of value ranges, in the order added.
    /// </summary>
    public class ValueRangeSeries<T> : IValueRangeSeries<T>
    {
        #region IValueRangeSeries<T> Members

        public int Count
        {
            get { return ranges.Count; }
        }

        public IValueRange<T> this[int index]
        {
            get { return ranges[index]; }
        }

        public void Add(IValueRange<T> range)
        {
            ranges.Add(range);
        }

        public void Clear()
        {
            ranges.Clear();
        }

        public IEnumerator<IValueRange<T>> GetEnumerator()
        {
            return ranges.GetEnumerator();
        }

        /// <summary>
        /// The non-generic enumerator reuses the generic one, so both walk the same list.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region Fields
        private List<IValueRange<T>> ranges = new List<IValueRange<T>>();
        #endregion
    }
}
