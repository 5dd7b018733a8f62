using System;
using System.Collections.Generic;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    /// <summary>
    /// The pool lengths swum in a lap, in order of start time.
    /// </summary>
    public interface ILapPoolLengths : IEnumerable<IPoolLengthInfo>
    {
        int Count { get; }
        IPoolLengthInfo this[int index] { get; }
        IPoolLengthInfo Add(DateTime startTime, TimeSpan totalTime);
    }
}
