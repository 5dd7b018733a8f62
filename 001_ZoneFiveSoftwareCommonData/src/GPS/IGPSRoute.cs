namespace ZoneFiveSoftware.Common.Data.GPS
{
    /// <summary>
    /// A sequence of geographical points along with the time, in increasing succession.
    /// </summary>
    public interface IGPSRoute : ITimeDataSeries<IGPSPoint>
    {
        IDistanceDataTrack GetDistanceMetersTrack();
    }
}
