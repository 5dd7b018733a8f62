using System;

namespace ZoneFiveSoftware.Common.Data.Algorithm
{
    /// <summary>
    /// Helper utilities for numeric time based data series.
    ///
    /// As with all TimeDataSeries, each sample's value is treated as constant until the next sample.
    /// </summary>
    public static class NumericTimeDataSeries
    {
        /// <summary>
        /// The lowest value in the series, or NaN if it is empty.
        /// </summary>
        public static float Min(INumericTimeDataSeries data)
        {
            float min = float.NaN;
            foreach (ITimeValueEntry<float> entry in data)
            {
                if (float.IsNaN(min) || entry.Value < min)
                {
                    min = entry.Value;
                }
            }
            return min;
        }

        /// <summary>
        /// The highest value in the series, or NaN if it is empty.
        /// </summary>
        public static float Max(INumericTimeDataSeries data)
        {
            float max = float.NaN;
            foreach (ITimeValueEntry<float> entry in data)
            {
                if (float.IsNaN(max) || entry.Value > max)
                {
                    max = entry.Value;
                }
            }
            return max;
        }

        /// <summary>
        /// The average of the values in the series, or NaN if it is empty.
        /// </summary>
        public static float Avg(INumericTimeDataSeries data)
        {
            double total = 0;
            int count = 0;
            foreach (ITimeValueEntry<float> entry in data)
            {
                total += entry.Value;
                count++;
            }
            return count > 0 ? (float)(total / count) : float.NaN;
        }

        /// <summary>
        /// Returns a new series with each value replaced by the average of the values recorded within
        /// smoothingSeconds centered on it.
        /// </summary>
        /// <param name="timeDifference">Seconds between the first and the last entry of the series.</param>
        /// <param name="averageDistance">Average of the smoothed values.</param>
        public static INumericTimeDataSeries Smooth(INumericTimeDataSeries track, int smoothingSeconds, out float timeDifference, out float averageDistance)
        {
            NumericTimeDataSeries2 smoothed = new NumericTimeDataSeries2();
            timeDifference = 0;
            averageDistance = float.NaN;
            if (track == null || track.Count == 0)
            {
                return smoothed;
            }

            int count = track.Count;
            uint[] elapsed = new uint[count];
            float[] values = new float[count];
            int n = 0;
            foreach (ITimeValueEntry<float> entry in track)
            {
                elapsed[n] = entry.ElapsedSeconds;
                values[n] = entry.Value;
                n++;
            }

            double halfSpan = smoothingSeconds / 2.0;
            double windowTotal = 0;
            double smoothedTotal = 0;
            int first = 0;
            int last = -1;
            for (int i = 0; i < count; i++)
            {
                // Slide the window [elapsed - halfSpan, elapsed + halfSpan] over the samples.
                while (last + 1 < count && elapsed[last + 1] <= elapsed[i] + halfSpan)
                {
                    last++;
                    windowTotal += values[last];
                }
                while (elapsed[first] < elapsed[i] - halfSpan)
                {
                    windowTotal -= values[first];
                    first++;
                }
                float value = (float)(windowTotal / (last - first + 1));
                smoothed.Add(track.StartTime.AddSeconds(elapsed[i]), value);
                smoothedTotal += value;
            }

            timeDifference = elapsed[count - 1] - elapsed[0];
            averageDistance = (float)(smoothedTotal / count);
            return smoothed;
        }

        /// <summary>
        /// Summarizes the part of the track between start and end.
        /// </summary>
        /// <param name="track">The data.</param>
        /// <param name="start">Start of the range.</param>
        /// <param name="end">End of the range.</param>
        /// <param name="pauses">Times left out of the minimum, maximum and average.</param>
        /// <param name="cutoff">Values below the cutoff are left out of the minimum, maximum and average; NaN for none.</param>
        /// <param name="startValue">The (interpolated) value at the start of the range.</param>
        /// <param name="endValue">The (interpolated) value at the end of the range.</param>
        /// <param name="min">Lowest value in the range.</param>
        /// <param name="max">Highest value in the range.</param>
        /// <param name="avg">Average over the time not paused in the range.</param>
        public static void MinMaxAvgRange(INumericTimeDataSeries track, DateTime start, DateTime end, IValueRangeSeries<DateTime> pauses, float cutoff, out float startValue, out float endValue, out float min, out float max, out float avg)
        {
            startValue = float.NaN;
            endValue = float.NaN;
            min = float.NaN;
            max = float.NaN;
            avg = float.NaN;
            if (track == null || track.Count == 0)
            {
                return;
            }

            DateTime trackEnd = track.EntryDateTime(track[track.Count - 1]);
            DateTime rangeStart = DateTimeRangeSeries.Latest(start, track.StartTime);
            DateTime rangeEnd = DateTimeRangeSeries.Earliest(end, trackEnd);
            if (rangeStart > rangeEnd)
            {
                return;
            }
            startValue = (float)ValueAtTime(rangeStart, track);
            endValue = (float)ValueAtTime(rangeEnd, track);

            double weightedTotal = 0;
            double totalSeconds = 0;
            double pointTotal = 0;
            int pointCount = 0;
            int index = Math.Max(0, TimeDataSeries.FindPosOnOrBefore(track, rangeStart));
            for (; index < track.Count; index++)
            {
                ITimeValueEntry<float> entry = track[index];
                DateTime entryTime = track.EntryDateTime(entry);
                if (entryTime > rangeEnd)
                {
                    break;
                }
                if (!float.IsNaN(cutoff) && entry.Value < cutoff)
                {
                    continue;
                }

                // The value holds from this entry to the next one.
                DateTime nextTime = index < track.Count - 1 ? track.EntryDateTime(track[index + 1]) : entryTime;
                double seconds = DateTimeRangeSeries.TimeNotPaused(DateTimeRangeSeries.Latest(entryTime, rangeStart), DateTimeRangeSeries.Earliest(nextTime, rangeEnd), pauses).TotalSeconds;
                // The last entry holds for no time but still counts when it lies in the range.
                bool lastInRange = index == track.Count - 1 && entryTime >= rangeStart && !IsPaused(entryTime, pauses);
                if (seconds > 0 || lastInRange)
                {
                    min = float.IsNaN(min) ? entry.Value : Math.Min(min, entry.Value);
                    max = float.IsNaN(max) ? entry.Value : Math.Max(max, entry.Value);
                    weightedTotal += entry.Value * seconds;
                    totalSeconds += seconds;
                    pointTotal += entry.Value;
                    pointCount++;
                }
            }

            if (totalSeconds > 0)
            {
                avg = (float)(weightedTotal / totalSeconds);
            }
            else if (pointCount > 0)
            {
                avg = (float)(pointTotal / pointCount);
            }
        }

        /// <summary>
        /// The value of the track at a time, interpolated between entries.  Times before the track give its first
        /// value, times after it its last value, an empty track NaN.
        /// </summary>
        public static double ValueAtTime(DateTime time, INumericTimeDataSeries track)
        {
            if (track == null || track.Count == 0)
            {
                return double.NaN;
            }
            if (time <= track.StartTime)
            {
                return track[0].Value;
            }
            ITimeValueEntry<float> entry = track.GetInterpolatedValue(time);
            if (entry == null)
            {
                return track[track.Count - 1].Value;
            }
            return entry.Value;
        }

        private static bool IsPaused(DateTime time, IValueRangeSeries<DateTime> pauses)
        {
            if (pauses != null)
            {
                foreach (IValueRange<DateTime> pause in pauses)
                {
                    if (time >= pause.Lower && time < pause.Upper)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
