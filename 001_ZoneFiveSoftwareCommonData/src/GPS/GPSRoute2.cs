namespace ZoneFiveSoftware.Common.Data.GPS
{
    #region Using Directives

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using Algorithm;

    #endregion

    /// <summary>
    /// A sequence of geographical points along with the time, in increasing succession.
    /// </summary>
    public class GPSRoute2 : TimeDataSeriesBase<IGPSPoint>, IGPSRoute
    {
        /// <summary>
        /// Positions are kept in three parallel float arrays that share indices with the base
        /// class's elapsed-time array. All four must stay the same length and in the same order.
        /// </summary>
        public GPSRoute2()
            :base()
        {
            // This route allows several points at the same second, unlike the base class default.
            AllowMultipleAtSameTime = true;
        }

        public GPSRoute2(IGPSRoute route)
            : this()
        {
            // Each point is copied at its absolute time (start plus elapsed seconds) as a new
            // GPSPoint. Capacity = Count then trims the spare slots left by array doubling.
            if (route.Count > 0)
            {
                DateTime start = route.StartTime;
                foreach (ITimeValueEntry<IGPSPoint> entry in route)
                {
                    Add(start.AddSeconds(entry.ElapsedSeconds), new GPSPoint(entry.Value.LatitudeDegrees, entry.Value.LongitudeDegrees, entry.Value.ElevationMeters));
                }
                Capacity = Count;
            }
        }

        /// <summary>
        /// Add a position to the end of the route.
        /// </summary>
        /// <param name="time">The time of this point.</param>
        /// <param name="value">The position of this point.</param>
        public void Add(DateTime time, IGPSPoint value)
        {
            lock (this)
            {
                ClearCachedData();

                // Times are converted to UTC so that every offset is measured from a start time
                // set in UTC.
                time = time.ToUniversalTime();

                if (Count == 0)
                {
                    SetStartTime(time);
                    DoAdd(0, value);
                    return;
                }

                uint endElapsedSeconds = TotalElapsedSeconds;
                // Elapsed time is truncated to whole seconds, so a point 12.9 s after the start is
                // stored at 12.
                int elapsed = (int)(time - StartTime).TotalSeconds;

                // A point earlier than the start becomes the new start at offset 0, and the
                // existing offsets grow by the gap. For example, with the last offset at 100 and a
                // new point 30 s before the start, every offset shifts by 30 and the last becomes
                // 130.
                if (elapsed < 0)
                {   // new start time
                    uint diff = endElapsedSeconds + (uint)(-elapsed);
                    // Offsets are widened to 32 bits before shifting, because ushort addition
                    // would wrap past 65535.
                    if (diff > ushort.MaxValue)
                        ConvertElapsedData();

                    SetStartTime(time);
                    ShiftElapsedTimes(-elapsed);
                    DoInsert(0, 0, value);
                    return;
                }

                // A time after the last point is appended. Otherwise the insertion position is
                // searched for among the existing entries.
                if (elapsed > endElapsedSeconds)
                    DoAdd((uint)elapsed, value);
                else
                {
                    int index = -1;
                    try
                    {
                        // A lookup exception is logged and treated as "not found", and the point
                        // is then appended.
                        index = TimeDataSeries.FindPosOnOrBefore<IGPSPoint>(this, time);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.Message);
                    }
                    if (index != -1)
                    {
                        // The search skips entries earlier than the new time. When duplicates are
                        // allowed it also skips entries at the same second, so the new point goes
                        // after them.
                        index = FindIndexAfter(index, elapsed);
                        if (index < Count)
                        {
                            uint elapsedAtIndex = GetElapsedAtIndex(index);
                            // When duplicates are not allowed, an equal time replaces the stored
                            // position instead of adding a point.
                            if (elapsedAtIndex == elapsed && !AllowMultipleAtSameTime)
                            {   // Values can not be multiple - just replace value
                                SetValueAt(index, value);
                                return;
                            }

                            if (elapsedAtIndex > elapsed)
                            {
                                DoInsert(index, (uint)elapsed, value);
                                return;
                            }
                        }
                    }

                    DoAdd((uint)elapsed, value);        
                }
            }
        }

        /// <summary>
        /// Only the position is written; the elapsed time at the index is unchanged.
        /// </summary>
        public override void SetValueAt(int index, IGPSPoint value)
        {
            lock (this)
            {
                ClearCachedData();

                latitudeData[index] = value.LatitudeDegrees;
                longitudeData[index] = value.LongitudeDegrees;
                elevationData[index] = value.ElevationMeters;             
            }
        }

        /// <summary>
        /// Allows access into the entries in the route.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public ITimeValueEntry<IGPSPoint> this[int index]
        {
            get
            {
                // Each call builds a new entry, so changing the result does not change the route.
                return new TimeValueEntry<IGPSPoint>(GetElapsedAtIndex(index),
                    new GPSPoint(latitudeData[index], longitudeData[index], elevationData[index]));
            }
        }

        /// <summary>
        /// Finds the index of the entry with the same time and position, or -1 if there is none.
        /// </summary>
        public int IndexOf(ITimeValueEntry<IGPSPoint> item)
        {
            // A match needs the exact second and exact float equality on latitude, longitude and
            // elevation.
            int nIndex = -1;
            lock (this)
            {
                if (Count == 0)
                    return nIndex;
                try {
                    nIndex = TimeDataSeries.FindPosOnOrBefore<IGPSPoint>(this, StartTime.AddSeconds(item.ElapsedSeconds));
                }
                catch (Exception) {
                }
                if (nIndex != -1)
                {
                    if (GetElapsedAtIndex(nIndex) != item.ElapsedSeconds)
                        return -1;

                    // The search steps back to the first entry at this second, so every entry at
                    // that time is compared.
                    while (nIndex > 0 && GetElapsedAtIndex(nIndex - 1) >= item.ElapsedSeconds)
                        nIndex--;

                    while (nIndex < Count && GetElapsedAtIndex(nIndex) == item.ElapsedSeconds)
                    {
                        if (latitudeData[nIndex] == item.Value.LatitudeDegrees &&
                            longitudeData[nIndex] == item.Value.LongitudeDegrees &&
                            elevationData[nIndex] == item.Value.ElevationMeters)
                            return nIndex;
                        ++nIndex;
                    }
                    return -1;
                }
            }
            return nIndex;
        }

        /// <summary>
        /// Enumerate the points of the route.
        /// </summary>
        /// <returns>An enumerator over the points of the route.</returns>
        public IEnumerable<IGPSPoint> GetValueEnumerator()
        {
            // The count is read once, so points added during enumeration are not yielded.
            int count = Count;
            for (int i = 0; i < count; i++)
            {
                yield return new GPSPoint(latitudeData[i], longitudeData[i], elevationData[i]);
            }
        }

        /// <summary>
        /// Gets the DateTime of a specific entry
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        public DateTime EntryDateTime(ITimeValueEntry<IGPSPoint> entry)
        {
            return this.StartTime.AddSeconds(entry.ElapsedSeconds);
        }

        /// <summary>
        /// Get an interpolated value in the series for a particular time.  If
        /// the exact time is in the series, that value is returned.  If the
        /// time lies between two corresponding data values, then the interpolated
        /// value for that time is calculated and returned.  Returns null if there
        /// is no data or time is before/after series data.
        /// </summary>
        /// <param name="time">The time to get the value for.</param>
        /// <returns>The corresponding value in the series or null.</returns>
        public ITimeValueEntry<IGPSPoint> GetInterpolatedValue(DateTime time)
        {
            lock (this)
            {
                int elapsed = (int)(time - StartTime).TotalSeconds;

                // Times outside the route's span give null. The query time is truncated to whole
                // seconds like the stored offsets.
                if (elapsed < 0 || elapsed > TotalElapsedSeconds)
                    return null;

                int index = TimeDataSeries.FindPosOnOrBefore<IGPSPoint>(this, time);
                if (index < 0 || index > Count - 1)
                    return null;

                TimeValueEntry<IGPSPoint> entry1 = new TimeValueEntry<IGPSPoint>(GetElapsedAtIndex(index),
                    new GPSPoint(latitudeData[index], longitudeData[index], elevationData[index]));

                if (entry1.ElapsedSeconds == (uint)elapsed)
                    return entry1;

                if (index < Count - 1)
                {
                    TimeValueEntry<IGPSPoint> entry2 = new TimeValueEntry<IGPSPoint>(GetElapsedAtIndex(index + 1),
                        new GPSPoint(latitudeData[index + 1], longitudeData[index + 1], elevationData[index + 1]));

                    // A zero interval (two points at the same second) gives null rather than a
                    // division by zero.
                    long elapsedInterval = entry2.ElapsedSeconds - entry1.ElapsedSeconds;
                    if (elapsedInterval > 0)
                    {
                        // For example, entries at 10 s and 20 s with a query at 14 s give a ratio
                        // of (14 - 10) / 10 = 0.4.
                        double dRatio = (double)(elapsed - (long)entry1.ElapsedSeconds) / elapsedInterval;
                        IGPSPoint value = interpolator.Interpolate(entry1.Value, entry2.Value, dRatio);
                        return new TimeValueEntry<IGPSPoint>((uint)elapsed, value);
                    }
                }
                return null;    // pass back null if no interpolated value exists;
            }
        }

        /// <summary>
        /// Enumerate the data entries of the route.  Each entry consists of a time and a value.
        /// </summary>
        /// <returns>An enumerator over the entries of the route.</returns>
        public System.Collections.Generic.IEnumerator<ITimeValueEntry<IGPSPoint>> GetEnumerator()
        {

            {
                int count = Count;
                for (int i = 0; i < count; i++)
                {
                    yield return new TimeValueEntry<IGPSPoint>(GetElapsedAtIndex(i),
                        new GPSPoint(latitudeData[i], longitudeData[i], elevationData[i]));
                }
            }
        }

        /// <summary>
        /// Enumerate the entries in the route.  Each entry consists of a time
        /// and a position.
        /// </summary>
        /// <returns>An enumerator over the entries in this route.</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Inserts a point at a certain index in this list
        /// </summary>
        /// <param name="index"></param>
        /// <param name="time"></param>
        /// <param name="point"></param>
        /// <returns>Whether or not the insert succeeded</returns>
        public bool InsertAtPosition(int index, DateTime time, IGPSPoint point)
        {
            // Returns false, without changing the route, when the time would break the ordering at
            // the given index.
            if (index < 0)
                return false;

            time = time.ToUniversalTime();

            if (index >= Count)
            {
                if (Count == 0)
                    Add(time, point);
                else
                {
                    TimeSpan diff = time - StartTime;
                    long newElapsedTime = (long)diff.TotalSeconds;

                    // Verify that time is after the latest entry
                    if (newElapsedTime < this[Count - 1].ElapsedSeconds)
                        return false;

                    // Add at end of list
                    Add(time, point);
                }
            }
            else
            {
                TimeSpan timeDif = time - StartTime;

                long elapseDif = (long)timeDif.TotalSeconds;

                // check if this new time would be out of order at this index
                if (elapseDif > this[index].ElapsedSeconds || (index > 0 && elapseDif < this[index - 1].ElapsedSeconds))
                    return false;
                // check if inserted first in the list
                else if (index == 0 && elapseDif < this[index].ElapsedSeconds)
                    Add(time, point);
                // insert in the middle of the list
                else
                {
                    // The offset is no greater than the entry at index, so it fits whichever width
                    // the offsets currently use.
                    DoInsert(index, (uint)elapseDif, point);
                }
            }
            return true;
        }

        #region IRoute Members

        public float TotalDistanceMeters
        {
            get
            {
                // With fewer than two points the result is 0, and nothing is cached.
                if (Count < 2)
                    return 0;

                // NaN marks the cache as stale. The total is the sum of the distances between
                // consecutive points.
                if (float.IsNaN(totalDistanceMeters))
                {
                    totalDistanceMeters = 0;
                    IGPSPoint lastPoint = null;
                    foreach (ITimeValueEntry<IGPSPoint> entry in this)
                    {
                        if (lastPoint != null)
                        {
                            totalDistanceMeters += entry.Value.DistanceMetersToPoint(lastPoint);
                        }
                        lastPoint = entry.Value;
                    }
                }
                return totalDistanceMeters;
            }
        }

        public IDistanceDataTrack GetDistanceMetersTrack()
        {
            // The track is cumulative and starts at 0 at the first point. Duplicates are allowed
            // so that points at the same second each keep their own entry.
            DistanceDataTrack2 distances = new DistanceDataTrack2();
            distances.AllowMultipleAtSameTime = true;
            IGPSPoint lastPoint = null;
            float totalDistance = 0;
            foreach (ITimeValueEntry<IGPSPoint> entry in this)
            {
                DateTime when = EntryDateTime(entry);
                if (lastPoint != null)
                {
                    totalDistance += lastPoint.DistanceMetersToPoint(entry.Value);
                    distances.Add(when, totalDistance);
                }
                else
                {
                    distances.Add(when, 0f);
                }

                lastPoint = entry.Value;
            }
            // Trims the spare slots left by array doubling.
            distances.Capacity = distances.Count;
            return distances;
        }
        #endregion
        #region Protected Methods
        // Resizes Location data
        protected override void ResizeValueData(int length)
        {
            // Keeps the position arrays the same length as the elapsed arrays when the base class
            // grows or trims capacity.
            Array.Resize<float>(ref latitudeData, length);
            Array.Resize<float>(ref longitudeData, length);
            Array.Resize<float>(ref elevationData, length);
        }

        /// <summary>
        /// Collects the positions at the indices kept during duplicate removal, then swaps them in
        /// as the new arrays.
        /// </summary>
        private class Accumulator : IDataValueAccumulator
        {
            private GPSRoute2 series;
            private List<float> latitude = new List<float>();
            private List<float> longitude = new List<float>();
            private List<float> elevation = new List<float>();
            public Accumulator(GPSRoute2 series) { this.series = series; }
            public void AddValue(int index)
            {
                latitude.Add(series.latitudeData[index]);
                longitude.Add(series.longitudeData[index]);
                elevation.Add(series.elevationData[index]);
            }
            public void ReplaceData()
            {
                series.ClearCachedData();
                series.latitudeData = latitude.ToArray();
                series.longitudeData = longitude.ToArray();
                series.elevationData = elevation.ToArray();
            }
        }

        protected override IDataValueAccumulator GetDataAccumulator()
        {
            return new Accumulator(this);
        }
        // Clears all Location data
        protected override void ClearValueData()
        {
            ClearCachedData();
            latitudeData = new float[0];
            longitudeData = new float[0];
            elevationData = new float[0];
        }
        /// <summary>
        /// The arrays grow by one, matching DoInsert's growth of the elapsed array, so the value
        /// and offset arrays stay the same length.
        /// </summary>
        protected override void InsertValueAt(int index, IGPSPoint value)
        {
            ClearCachedData();
            List<float> lats = new List<float>(latitudeData);
            List<float> longs = new List<float>(longitudeData);
            List<float> elevations = new List<float>(elevationData);

            lats.Insert(index, value.LatitudeDegrees);
            longs.Insert(index, value.LongitudeDegrees);
            elevations.Insert(index, value.ElevationMeters);

            latitudeData = lats.ToArray();
            longitudeData = longs.ToArray();
            elevationData = elevations.ToArray();
        }

        /// <summary>
        /// The arrays shrink by one, matching DoRemoveAt, so the value and offset arrays stay the
        /// same length.
        /// </summary>
        protected override void RemoveValueAt(int index)
        {
            ClearCachedData();
            List<float> lats = new List<float>(latitudeData);
            List<float> longs = new List<float>(longitudeData);
            List<float> elevations = new List<float>(elevationData);

            lats.RemoveAt(index);
            longs.RemoveAt(index);
            elevations.RemoveAt(index);

            latitudeData = lats.ToArray();
            longitudeData = longs.ToArray();
            elevationData = elevations.ToArray();
        }

        #endregion

        #region Private Members
        /// <summary>
        /// Clears any cached data values (that can then be recalculated later)
        /// </summary>
        private void ClearCachedData()
        {
            totalDistanceMeters = float.NaN;
        }

        #endregion
        #region Fields
        private float totalDistanceMeters = float.NaN;
        private float[] latitudeData = new float[0];
        private float[] longitudeData = new float[0];
        private float[] elevationData = new float[0];
        private IInterpolateValues<IGPSPoint> interpolator = new GPSPoint.ValueInterpolator();
        #endregion
    }
}
