// Stand-in of the host program's in-memory logbook: only what the plug-ins and the host window use.
using System;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Data.Measurement;

namespace BrareTia.Data
{
    public class PoolLengthInfo : IPoolLengthInfo
    {
        public PoolLengthInfo(DateTime startTime, TimeSpan totalTime)
        {
            StartTime = startTime;
            TotalTime = totalTime;
            DistanceUnits = Length.Units.Meter;
            StrokeType = SwimStroke.Type.Unspecified;
        }

        public DateTime StartTime { get; private set; }
        public TimeSpan TotalTime { get; private set; }
        public float TotalDistanceMeters { get; set; }
        public Length.Units DistanceUnits { get; set; }
        public int StrokeCount { get; set; }
        public SwimStroke.Type StrokeType { get; set; }
    }
}
