/*
 * A position given by latitude and longitude in degrees, with no elevation.
 */
namespace ZoneFiveSoftware.Common.Data.GPS
{
    public interface IGPSLocation
    {
        float LatitudeDegrees { get; }
        float LongitudeDegrees { get; }
    }
}
