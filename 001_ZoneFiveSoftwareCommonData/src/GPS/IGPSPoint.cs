namespace ZoneFiveSoftware.Common.Data.GPS
{
    public interface IGPSPoint : IGPSLocation
    {
        float ElevationMeters { get; }

        /// <summary>
        /// Distance in meters to the given point.
        /// </summary>
        float DistanceMetersToPoint(IGPSPoint point);
    }
}
