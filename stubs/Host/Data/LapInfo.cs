// Stand-in of the host program's in-memory logbook: only what the plug-ins and the host window use.
using System;
using ZoneFiveSoftware.Common.Data.Fitness;

namespace BrareTia.Data
{
    public class LapInfo : ILapInfo
    {
        public LapInfo(DateTime startTime, TimeSpan totalTime)
        {
            StartTime = startTime;
            TotalTime = totalTime;
            Notes = string.Empty;
            ElevationChangeMeters = float.NaN;
            AverageHeartRatePerMinute = float.NaN;
            AverageCadencePerMinute = float.NaN;
            AveragePowerWatts = float.NaN;
            TotalCalories = float.NaN;
        }

        public DateTime StartTime { get; private set; }
        public TimeSpan TotalTime { get; private set; }
        public bool Rest { get; set; }
        public string Notes { get; set; }
        public float TotalDistanceMeters { get; set; }
        public float ElevationChangeMeters { get; set; }
        public float AverageHeartRatePerMinute { get; set; }
        public float AverageCadencePerMinute { get; set; }
        public float AveragePowerWatts { get; set; }
        public float TotalCalories { get; set; }

        public ILapPoolLengths PoolLengths
        {
            get { return poolLengths; }
        }

        private PoolLengthInfoList poolLengths = new PoolLengthInfoList();
    }
}
