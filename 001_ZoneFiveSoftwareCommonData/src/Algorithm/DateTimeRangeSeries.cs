using System;
using System.Collections.Generic;

namespace ZoneFiveSoftware.Common.Data.Algorithm
{
    /// <summary>
    /// Helper utilities for series of date/time ranges, such as the timer pauses of an activity.
    /// </summary>
    public static class DateTimeRangeSeries
    {
        /// <summary>
        /// The time between start and end that does not fall within any of the pauses.
        /// </summary>
        public static TimeSpan TimeNotPaused(DateTime start, DateTime end, IValueRangeSeries<DateTime> pauses)
        {
            if (end <= start)
            {
                return TimeSpan.Zero;
            }
            return (end - start) - TimePaused(start, end, pauses);
        }

        /// <summary>
        /// The time between start and end that falls within the pauses.  Overlapping pauses are only counted once.
        /// </summary>
        public static TimeSpan TimePaused(DateTime start, DateTime end, IValueRangeSeries<DateTime> pauses)
        {
            TimeSpan paused = TimeSpan.Zero;
            if (end <= start)
            {
                return paused;
            }
            DateTime covered = start;
            foreach (IValueRange<DateTime> pause in SortedPauses(pauses))
            {
                DateTime lower = Latest(pause.Lower, covered);
                DateTime upper = Earliest(pause.Upper, end);
                if (lower < upper)
                {
                    paused += upper - lower;
                    covered = upper;
                }
            }
            return paused;
        }

        /// <summary>
        /// The later of two times.
        /// </summary>
        public static DateTime Latest(DateTime time1, DateTime time2)
        {
            return time1 > time2 ? time1 : time2;
        }

        /// <summary>
        /// The earlier of two times.
        /// </summary>
        public static DateTime Earliest(DateTime time1, DateTime time2)
        {
            return time1 < time2 ? time1 : time2;
        }

        /// <summary>
        /// The time at which the given active (not paused) time has passed since start, skipping over the pauses.
        /// </summary>
        public static DateTime AddTimeAndPauses(DateTime start, TimeSpan activeTime, IValueRangeSeries<DateTime> pauses)
        {
            DateTime current = start;
            TimeSpan remaining = activeTime;
            foreach (IValueRange<DateTime> pause in SortedPauses(pauses))
            {
                if (pause.Upper <= current)
                {
                    continue;
                }
                if (pause.Lower > current)
                {
                    if (pause.Lower - current >= remaining)
                    {
                        break;
                    }
                    remaining -= pause.Lower - current;
                }
                current = pause.Upper;
            }
            return current + remaining;
        }

        private static IList<IValueRange<DateTime>> SortedPauses(IValueRangeSeries<DateTime> pauses)
        {
            List<IValueRange<DateTime>> sorted = new List<IValueRange<DateTime>>();
            if (pauses != null)
            {
                foreach (IValueRange<DateTime> pause in pauses)
                {
                    sorted.Add(pause);
                }
                sorted.Sort(delegate(IValueRange<DateTime> a, IValueRange<DateTime> b) { return a.Lower.CompareTo(b.Lower); });
            }
            return sorted;
        }
    }
}
