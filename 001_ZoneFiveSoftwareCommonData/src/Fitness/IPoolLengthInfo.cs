/*
 * One swimming pool length: start and total time are passed to ILapPoolLengths.Add, then distance
 * with its units, stroke count and stroke type are settable.
 */
using System;
using ZoneFiveSoftware.Common.Data.Measurement;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    public interface IPoolLengthInfo
    {
        DateTime StartTime { get; }
        TimeSpan TotalTime { get; }
        float TotalDistanceMeters { get; set; }
        Length.Units DistanceUnits { get; set; }
        int StrokeCount { get; set; }
        SwimStroke.Type StrokeType { get; set; }
    }
}
