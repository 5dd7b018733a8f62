/*
 * A latitude/longitude box, given by its north-west and south-east corners and by its four edge
 * coordinates in degrees.
 */
namespace ZoneFiveSoftware.Common.Data.GPS
{
    public interface IGPSBounds
    {
        IGPSLocation NorthWest { get; }
        IGPSLocation SouthEast { get; }
        float NorthLatitudeDegrees { get; }
        float WestLongitudeDegrees { get; }
        float SouthLatitudeDegrees { get; }
        float EastLongitudeDegrees { get; }
    }
}
