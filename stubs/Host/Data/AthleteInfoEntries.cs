// Stand-in of the host program's in-memory logbook: only what the plug-ins and the host window use.
using System;
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Data.Fitness;

namespace BrareTia.Data
{
    /// <summary>
    /// The athlete's entries by date (time of day dropped), in date order.
    /// </summary>
    public class AthleteInfoEntries : IAthleteInfoEntries
    {
        public IEnumerable<DateTime> EntryDates
        {
            get { return new List<DateTime>(entries.Keys); }
        }

        public IAthleteInfoEntry EntryForDate(DateTime date)
        {
            AthleteInfoEntry entry;
            if (!entries.TryGetValue(date.Date, out entry))
            {
                entry = new AthleteInfoEntry();
                entries.Add(date.Date, entry);
            }
            return entry;
        }

        private SortedDictionary<DateTime, AthleteInfoEntry> entries = new SortedDictionary<DateTime, AthleteInfoEntry>();
    }
}
