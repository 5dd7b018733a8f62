/*
 * Stores a latitude and longitude in degrees as floats, fixed at construction because only getters
 * are exposed. The values are kept as given, with no range check, so 200 or NaN is stored
 * unchanged.
 */
namespace ZoneFiveSoftware.Common.Data.GPS
{
    public class GPSLocation : IGPSLocation
    {
        public GPSLocation(float latitudeDegrees, float longitudeDegrees)
        {
            this.latitudeDegrees = latitudeDegrees;
            this.longitudeDegrees = longitudeDegrees;
        }

        #region IGPSLocation Members

        public float LatitudeDegrees
        {
            get { return latitudeDegrees; }
        }

        public float LongitudeDegrees
        {
            get { return longitudeDegrees; }
        }

        #endregion

        #region Fields
        private float latitudeDegrees;
        private float longitudeDegrees;
        #endregion
    }
}
