/*
 * Keeps a time-ordered series as a start time plus, for each entry, the whole seconds elapsed
 * since that start, while subclasses store the matching values in their own parallel arrays.
 * Elapsed times live in a ushort array until a value above 65535 is needed, and are then copied
 * once into a uint array, so exactly one of the two is non-null. The arrays can be longer than
 * count, with spare slots added by doubling in DoAdd and trimmed through Capacity. The protected
 * helpers update the elapsed times and call the abstract hooks, so the subclass arrays follow each
 * resize, insert and removal at the same index. Public members lock on the instance, while the
 * helpers rely on their callers, such as GPSRoute2.Add, to hold that lock.
 */
namespace ZoneFiveSoftware.Common.Data
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;

    #endregion

    public abstract class TimeDataSeriesBase<T>
    {
        #region Properties

        /// <summary>
        /// Number of elements this series can hold
        /// </summary>
        public int Capacity
        {
            set
            {
                lock (this)
                {
                    // Reads the length of whichever elapsed array is in use; this is the number of
                    // allocated slots, which can exceed count.
                    int length = (elapsed16Data != null) ? elapsed16Data.Length : elapsed32Data.Length;
                    // A larger value grows the storage to that size, while any value not above the
                    // current length trims it to count instead. Example: length 8, count 5 and
                    // Capacity = 6 give length 5.
                    if (length < value)
                    {
                        if (elapsed16Data != null)
                            Array.Resize<ushort>(ref elapsed16Data, value);
                        if (elapsed32Data != null)
                            Array.Resize<uint>(ref elapsed32Data, value);
                        ResizeValueData(value);
                    }
                    else if (length > count)
                    {
                        if (elapsed16Data != null)
                            Array.Resize<ushort>(ref elapsed16Data, count);
                        if (elapsed32Data != null)
                            Array.Resize<uint>(ref elapsed32Data, count);
                        ResizeValueData(count);
                    }
                }
            }
        }

        public DateTime StartTime // local time without time zone
        {
            get { return startTime; }
        }

        public uint TotalElapsedSeconds
        {
            get
            {
                lock (this)
                {
                    if (count == 0)
                        return 0;
                    // The last used entry holds the span of the series, because entries are kept
                    // in time order, and an empty series gives 0.
                    return (elapsed16Data != null) ? elapsed16Data[count - 1] : elapsed32Data[count - 1];
                }
            }
        }

        /// <summary>
        /// The number of points in this series.
        /// </summary>
        public int Count
        {
            get 
            { 
                return count; 
            }
        }

        /// <summary>
        /// Flag to allow multiple values to exist at the same elapsed time.
        /// </summary>
        public bool AllowMultipleAtSameTime
        {
            get
            {
                return bAllowMultiple;
            }
            set
            {
                lock (this)
                {
                    // Turning the flag off removes existing same-time duplicates at once, while
                    // turning it on leaves the stored data as it is.
                    bAllowMultiple = value;
                    if (!bAllowMultiple && Count > 0)
                    {
                        if (elapsed16Data != null)
                            elapsed16Data = CompactDuplicateTime<ushort>(ref elapsed16Data);
                        if (elapsed32Data != null)
                            elapsed32Data = CompactDuplicateTime<uint>(ref elapsed32Data);
                    }
                }
            }
        }

        #endregion

        #region Methods

        public void Clear()
        {
            lock (this)
            {
                // Clearing returns the series to 16-bit mode with no slots, the same state as a
                // new instance.
                startTime = DateTime.MinValue;
                count = 0;
                elapsed16Data = new ushort[0];
                elapsed32Data = null;
                ClearValueData();
            }
        }

        /// <summary>
        /// Sets the value at a particular index
        /// </summary>
        /// <param name="index"></param>
        /// <param name="value"></param>
        public abstract void SetValueAt(int index, T value);

        /// <summary>
        /// Lets CompactDuplicateTime rebuild the subclass value arrays without knowing their
        /// layout: AddValue is called with each kept index in order, and then ReplaceData is called
        /// once to swap in the collected values.
        /// </summary>
        protected interface IDataValueAccumulator
        {
            void AddValue(int index);
            void ReplaceData();
        }

        /// <summary>
        /// Resizes the arrays used to store the values to the specified length
        /// </summary>
        /// <param name="length"></param>
        protected abstract void ResizeValueData(int length);

        protected abstract IDataValueAccumulator GetDataAccumulator();

        /// <summary>
        /// Clears all data used to store the values
        /// </summary>
        protected abstract void ClearValueData();

        protected abstract void InsertValueAt(int index, T value);

        protected abstract void RemoveValueAt(int index);

        public void RemoveAt(int index)
        {
            lock (this)
            {
                DoRemoveAt(index);
            }
        }

        #endregion

        #region Protected Members

        /// <summary>
        /// Only replaces the start. Callers that move it earlier pair this with ShiftElapsedTimes
        /// so that existing entries keep their absolute times.
        /// </summary>
        protected void SetStartTime(DateTime start)
        {
            startTime = start;
        }

        /// <summary>
        /// Shifts the stored elapsed times relative to the series start time.
        /// </summary>
        /// <param name="elapsedFromStart"></param>
        protected void ShiftElapsedTimes(int elapsedFromStart)
        {
            // Adds the offset to every used entry. In 16-bit mode the sum wraps past 65535, so
            // callers switch to 32-bit first when needed, as GPSRoute2.Add does after checking the
            // new span.
            if (elapsed16Data != null)
            {
                for (int i = 0; i < count; ++i)
                    elapsed16Data[i] += (ushort)elapsedFromStart;
            }

            if (elapsed32Data != null)
            {
                for (int i = 0; i < count; ++i)
                    elapsed32Data[i] += (uint)elapsedFromStart;
            }
        }

        /// <summary>
        /// Walks forward from index past entries earlier than the target, and also past equal ones
        /// when multiples are allowed, giving the position to insert at. Example: with [0,5,5,9],
        /// target 5 and start 0, it returns 3 when multiples are allowed and 1 when they are not.
        /// </summary>
        protected int FindIndexAfter(int index, int elapsedFromStart)
        {
            if (elapsed16Data != null)
            {
                while (index < count &&
                    (elapsed16Data[index] < elapsedFromStart ||
                       (bAllowMultiple && elapsed16Data[index] == elapsedFromStart)))
                    ++index;
            }

            if (elapsed32Data != null)
            {
                while (index < count &&
                    (elapsed32Data[index] < elapsedFromStart ||
                       (bAllowMultiple && elapsed32Data[index] == elapsedFromStart)))
                    ++index;
            }

            return index;
        }

        protected uint GetElapsedAtIndex(int index)
        {
            // An out-of-range index, including any index on an empty series, returns 0 after a
            // trace message instead of throwing.
            if (index < 0 || index > Count - 1)
            {
                Trace.WriteLine("out of range");
                return 0;
            }

            if (elapsed16Data == null)
                return elapsed32Data[index];
            return elapsed16Data[index];
        }

        /// <summary>
        /// Converts the elapsed data from 16 bit to 32 bit
        /// </summary>
        protected void ConvertElapsedData()
        {
            // Nothing is done if the series is already in 32-bit mode, so callers can invoke this
            // without checking.
            if (elapsed32Data != null)
                return;

            // Copies the full allocated length, spare slots included, so capacity is kept across
            // the switch.
            elapsed32Data = new uint[elapsed16Data.Length];
            for (int i = 0; i < elapsed16Data.Length; i++)
            {
                elapsed32Data[i] = elapsed16Data[i];
            }
            elapsed16Data = null;
        }

        protected void DoAdd(uint elapsed, T value)
        {
            // Switches to 32-bit storage before writing a value that cannot fit in a ushort.
            if (elapsed > ushort.MaxValue)
                ConvertElapsedData();

            ++count;

            int length = (elapsed16Data != null) ? elapsed16Data.Length : elapsed32Data.Length;
            if (length < count)
            {
                // When the arrays are full their length is count - 1, so 2 * (count - 1) doubles
                // it, and an empty series starts at 1. Example: a full length of 4 grows to 8 when
                // a fifth entry is added.
                int newCapacity = (count < 2) ? 1 : 2 * (count - 1);
                if (elapsed16Data != null)
                    Array.Resize<ushort>(ref elapsed16Data, newCapacity);
                if (elapsed32Data != null)
                    Array.Resize<uint>(ref elapsed32Data, newCapacity);
                ResizeValueData(newCapacity);
            }

            if (elapsed16Data != null)
                elapsed16Data[count - 1] = (ushort)elapsed;
            if (elapsed32Data != null)
                elapsed32Data[count - 1] = elapsed;

            // The subclass writes the value into slot count - 1, which exists because
            // ResizeValueData has already run above.
            SetValueAt(count - 1, value);
        }

        protected void DoInsert(int index, uint elapsed, T value)
        {
            // In 16-bit mode the elapsed value is stored as a ushort, so callers convert to 32-bit
            // first when it may exceed 65535. Each insert rebuilds the elapsed array one slot
            // longer.
            ++count;

            if (elapsed16Data != null)
            {
                List<ushort> array = new List<ushort>(elapsed16Data);
                array.Insert(index, (ushort)elapsed);
                elapsed16Data = array.ToArray();
            }

            if (elapsed32Data != null)
            {
                List<uint> array = new List<uint>(elapsed32Data);
                array.Insert(index, elapsed);
                elapsed32Data = array.ToArray();
            }

            InsertValueAt(index, value);
        }

        protected void DoRemoveAt(int index)
        {
            // count drops before the rebase below, so the loops there cover only the remaining
            // entries.
            --count;

            if (elapsed16Data != null)
            {
                List<ushort> array = new List<ushort>(elapsed16Data);
                array.RemoveAt(index);
                elapsed16Data = array.ToArray();

                // Removing the first entry rebases the series so that the new first entry sits at
                // elapsed 0. Example: start S with [0,30,90], after removing index 0, becomes
                // start S+30 s with [0,60].
                if (index == 0)
                {
                    if (count == 0)
                        // if there are no elements left, the startTime should be reset to min
                        startTime = DateTime.MinValue;
                    else
                    {
                        // if there are elements left, the startTime should be shifted forward by
                        // the removed element elapsed time
                        if (elapsed16Data[0] != 0)
                        {
                            long elapsed = elapsed16Data[0];
                            startTime = startTime.AddSeconds(elapsed);
                            for (int i = 0; i < count; i++)
                                elapsed16Data[i] -= (ushort)elapsed;
                        }
                    }
                }
            }


            if (elapsed32Data != null)
            {
                List<uint> array = new List<uint>(elapsed32Data);
                array.RemoveAt(index);
                elapsed32Data = array.ToArray();

                if (index == 0)
                {
                    if (count == 0)
                        // if there are no elements left, the startTime should be reset to min
                        startTime = DateTime.MinValue;
                    else
                    {
                        // if there are elements left, the startTime should be shifted forward by
                        // the removed element elapsed time
                        if (elapsed32Data[0] != 0)
                        {
                            long elapsed = elapsed32Data[0];
                            startTime = startTime.AddSeconds(elapsed);
                            for (int i = 0; i < count; i++)
                                elapsed32Data[i] -= (uint)elapsed;
                        }
                    }
                }

            }

            // The subclass removes the value at the same index only after the elapsed data has
            // been updated.
            RemoveValueAt(index);
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Keeps the first entry of each run of equal adjacent times and drops the rest, which
        /// removes all duplicates when times are in order. Example: [0,5,5,9] becomes [0,5,9],
        /// keeping the value from index 1. It reads elapsedData[0] without a check, and the setter
        /// calls it only when Count &gt; 0.
        /// </summary>
        private T0[] CompactDuplicateTime<T0>(ref T0[] elapsedData)
        {
            List<T0> array = new List<T0>();

            IDataValueAccumulator accumulator = GetDataAccumulator();

            array.Add(elapsedData[0]);
            accumulator.AddValue(0);

            T0 last = elapsedData[0];
            // The loop stops at Count, so spare slots past the used entries are dropped.
            int end = Count;
            for (int i = 1; i < end; i++)
            {
                if (!elapsedData[i].Equals(last))
                {
                    array.Add(elapsedData[i]);
                    accumulator.AddValue(i);
                }
                last = elapsedData[i];
            }
            // The rebuilt arrays have no spare slots, so their length equals the new count.
            count = array.Count;

            accumulator.ReplaceData();
            return array.ToArray();
        }
        #endregion
        #region Fields
        private DateTime startTime = DateTime.MinValue;
        /// <summary>
        /// The series starts in 16-bit mode, and elapsed32Data becomes non-null only through
        /// ConvertElapsedData.
        /// </summary>
        private ushort[] elapsed16Data = new ushort[0];
        private uint[] elapsed32Data = null;
        private int count = 0;
        /// <summary>
        /// Off by default, so same-time entries are not allowed unless a subclass sets the flag, as
        /// GPSRoute2 does in its constructor.
        /// </summary>
        private bool bAllowMultiple = false;
        #endregion 
    }
}
