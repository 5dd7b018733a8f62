using System;
using System.Collections.Generic;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    /// <summary>
    /// The recorded laps of an activity, in order of start time.
    /// </summary>
    public interface IActivityLaps : IEnumerable<ILapInfo>
    {
        int Count { get; }
        ILapInfo this[int index] { get; }
        ILapInfo Add(DateTime startTime, TimeSpan totalTime);
        void Clear();
    }
}
