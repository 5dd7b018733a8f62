/*
 * One recorded lap: start time and total time are read-only here and passed to IActivityLaps.Add,
 * while totals, averages, notes and the rest flag are editable; pool lengths hang below it.
 */
using System;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    public interface ILapInfo
    {
        DateTime StartTime { get; }
        TimeSpan TotalTime { get; }
        bool Rest { get; set; }
        string Notes { get; set; }
        float TotalDistanceMeters { get; set; }
        float ElevationChangeMeters { get; set; }
        float AverageHeartRatePerMinute { get; set; }
        float AverageCadencePerMinute { get; set; }
        float AveragePowerWatts { get; set; }
        /// <summary>
        /// Energy in kilocalories.
        /// </summary>
        float TotalCalories { get; set; }
        ILapPoolLengths PoolLengths { get; }
    }
}
