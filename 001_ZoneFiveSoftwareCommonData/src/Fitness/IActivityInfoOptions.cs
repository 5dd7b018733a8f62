namespace ZoneFiveSoftware.Common.Data.Fitness
{
    /// <summary>
    /// The user's choices for how activity information is computed.
    /// </summary>
    public interface IActivityInfoOptions
    {
        bool IncludeStopped { get; }
        bool IncludePaused { get; }
        int ElevationSmoothingSeconds { get; }
        int SpeedSmoothingSeconds { get; }
        int HeartRateSmoothingSeconds { get; }
        int CadenceSmoothingSeconds { get; }
        int PowerSmoothingSeconds { get; }
        /// <summary>
        /// Values below the cutoff are left out of averages; NaN for none.
        /// </summary>
        float CadenceCutoff { get; }
        float PowerCutoff { get; }
    }
}
