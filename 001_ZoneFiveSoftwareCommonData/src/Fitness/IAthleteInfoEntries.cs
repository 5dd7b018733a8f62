using System;
using System.Collections.Generic;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    /// <summary>
    /// The athlete's entries, one per date.
    /// </summary>
    public interface IAthleteInfoEntries
    {
        /// <summary>
        /// Dates that have an entry.
        /// </summary>
        IEnumerable<DateTime> EntryDates { get; }

        /// <summary>
        /// The entry for the date, created if there is none yet.
        /// </summary>
        IAthleteInfoEntry EntryForDate(DateTime date);
    }
}
