using System;

namespace ZoneFiveSoftware.Common.Data
{
    /// <summary>
    /// Distance in meters over time.
    /// </summary>
    public interface IDistanceDataTrack : INumericTimeDataSeries
    {
        DateTime GetTimeAtDistanceMeters(double distance);
    }
}
