// Stand-in of the host program's in-memory logbook: only what the plug-ins and the host window use.
using ZoneFiveSoftware.Common.Data.Fitness;

namespace BrareTia.Data
{
    /// <summary>
    /// The host's settings for computing activity information.
    /// </summary>
    public class ActivityInfoOptions : IActivityInfoOptions
    {
        public ActivityInfoOptions()
        {
            IncludeStopped = false;
            IncludePaused = true;
            ElevationSmoothingSeconds = 5;
            SpeedSmoothingSeconds = 5;
            HeartRateSmoothingSeconds = 5;
            CadenceSmoothingSeconds = 5;
            PowerSmoothingSeconds = 5;
            CadenceCutoff = float.NaN;
            PowerCutoff = float.NaN;
        }

        public bool IncludeStopped { get; set; }
        public bool IncludePaused { get; set; }
        public int ElevationSmoothingSeconds { get; set; }
        public int SpeedSmoothingSeconds { get; set; }
        public int HeartRateSmoothingSeconds { get; set; }
        public int CadenceSmoothingSeconds { get; set; }
        public int PowerSmoothingSeconds { get; set; }
        public float CadenceCutoff { get; set; }
        public float PowerCutoff { get; set; }
    }
}
