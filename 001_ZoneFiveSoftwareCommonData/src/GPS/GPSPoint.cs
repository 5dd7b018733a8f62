/*
 * Holds a position with elevation, fixed at construction, and measures the surface distance from
 * it to another point. DistanceMetersToPoint refines a longitude correction iteratively using the
 * ellipsoid constants at the bottom of the class. If the refinement never settles, it falls back
 * to a great-circle distance on a sphere. ToRadians converts each degree input before any
 * trigonometry, and the nested ValueInterpolator builds new points on the straight line between
 * two others.
 */
namespace ZoneFiveSoftware.Common.Data.GPS
{
    #region Using Directives

    using System;
    using Algorithm;

    #endregion

    /// <summary>
    /// A geographical position with its elevation.
    /// </summary>
    public class GPSPoint : IGPSPoint
    {
        /// <summary>
        /// Create a point from its latitude and longitude in degrees and its elevation in meters (NaN if unknown).
        /// </summary>
        public GPSPoint(float latitudeDegrees, float longitudeDegrees, float elevationMeters)
        {
            this.latitudeDegrees = latitudeDegrees;
            this.longitudeDegrees = longitudeDegrees;
            this.elevationMeters = elevationMeters;
        }

        #region IGPSPoint Members

        public float LatitudeDegrees
        {
            get { return latitudeDegrees; }
        }

        public float LongitudeDegrees
        {
            get { return longitudeDegrees; }
        }

        public float ElevationMeters
        {
            get { return elevationMeters; }
        }

        /// <summary>
        /// The distance in meters along the surface of the WGS-84 ellipsoid to the other point (elevation is ignored),
        /// computed with Vincenty's inverse formula.
        /// </summary>
        public float DistanceMetersToPoint(IGPSPoint point)
        {
            // Longitude difference in radians, target minus this point. It is the first guess for
            // lambda and the base to which each pass adds its correction.
            double L = ToRadians(point.LongitudeDegrees - longitudeDegrees);
            // Reduced latitudes come from scaling each latitude's tangent by (1 - Flattening). At
            // ±90° the double tangent is huge but finite, so Atan still gives about ±π/2.
            double U1 = Math.Atan((1 - Flattening) * Math.Tan(ToRadians(latitudeDegrees)));
            double U2 = Math.Atan((1 - Flattening) * Math.Tan(ToRadians(point.LatitudeDegrees)));
            double sinU1 = Math.Sin(U1), cosU1 = Math.Cos(U1);
            double sinU2 = Math.Sin(U2), cosU2 = Math.Cos(U2);

            double lambda = L;
            double sinSigma = 0, cosSigma = 1, sigma = 0, cosSqAlpha = 1, cos2SigmaM = 0;
            // Each pass recomputes the angular distance sigma for the current lambda, then derives
            // a corrected lambda. The loop gives up after 100 passes.
            for (int iteration = 0; iteration < 100; iteration++)
            {
                double sinLambda = Math.Sin(lambda), cosLambda = Math.Cos(lambda);
                sinSigma = Math.Sqrt((cosU2 * sinLambda) * (cosU2 * sinLambda) +
                    (cosU1 * sinU2 - sinU1 * cosU2 * cosLambda) * (cosU1 * sinU2 - sinU1 * cosU2 * cosLambda));
                // Leaving here avoids the division by sinSigma two lines down. It is reached when
                // the two reduced positions coincide, for example a point measured to itself.
                if (sinSigma == 0)
                {
                    return 0;   // same position
                }
                cosSigma = sinU1 * sinU2 + cosU1 * cosU2 * cosLambda;
                sigma = Math.Atan2(sinSigma, cosSigma);
                double sinAlpha = cosU1 * cosU2 * sinLambda / sinSigma;
                cosSqAlpha = 1 - sinAlpha * sinAlpha;
                // With both points on the equator, sinU1 = sinU2 = 0 and sinSigma = |sinLambda|.
                // That makes sinAlpha = ±1 and cosSqAlpha = 0, so the division is skipped.
                cos2SigmaM = cosSqAlpha != 0 ? cosSigma - 2 * sinU1 * sinU2 / cosSqAlpha : 0;   // 0 on the equator
                double C = Flattening / 16 * cosSqAlpha * (4 + Flattening * (4 - 3 * cosSqAlpha));
                double lambdaPrevious = lambda;
                // The correction is scaled by Flattening, so on a sphere (Flattening 0) lambda
                // would stay equal to L after one pass.
                lambda = L + (1 - C) * Flattening * sinAlpha *
                    (sigma + C * sinSigma * (cos2SigmaM + C * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));
                // Once a pass no longer moves lambda, sigma is final and the series below turns it
                // into meters.
                if (Math.Abs(lambda - lambdaPrevious) < 1e-12)
                {
                    // uSq is cosSqAlpha times the second eccentricity squared. A and B are series
                    // in uSq, and deltaSigma corrects sigma before it is scaled by the semi-minor
                    // axis.
                    double uSq = cosSqAlpha * (SemiMajorAxis * SemiMajorAxis - SemiMinorAxis * SemiMinorAxis) / (SemiMinorAxis * SemiMinorAxis);
                    double A = 1 + uSq / 16384 * (4096 + uSq * (-768 + uSq * (320 - 175 * uSq)));
                    double B = uSq / 1024 * (256 + uSq * (-128 + uSq * (74 - 47 * uSq)));
                    double deltaSigma = B * sinSigma * (cos2SigmaM + B / 4 * (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM) -
                        B / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) * (-3 + 4 * cos2SigmaM * cos2SigmaM)));
                    // A float keeps about 7 significant digits, so a 10,000 km result resolves to
                    // about 1 m.
                    return (float)(SemiMinorAxis * A * (sigma - deltaSigma));
                }
            }

            // No convergence (nearly antipodal points): use the great circle on a sphere of the mean radius.
            return (float)(MeanRadius * Math.Acos(Math.Max(-1, Math.Min(1,
                Math.Sin(ToRadians(latitudeDegrees)) * Math.Sin(ToRadians(point.LatitudeDegrees)) +
                Math.Cos(ToRadians(latitudeDegrees)) * Math.Cos(ToRadians(point.LatitudeDegrees)) * Math.Cos(L)))));
        }

        #endregion

        /// <summary>
        /// Interpolates positions (and elevation) linearly between two points.
        /// </summary>
        public class ValueInterpolator : IInterpolateValues<IGPSPoint>
        {
            /// <summary>
            /// Blends each component separately: ratio 0 gives from, 1 gives to, and 0.5 the
            /// midpoint (latitudes 10 and 20 give 15). Ratios outside 0..1 extrapolate, and a NaN
            /// elevation at either end makes the new elevation NaN.
            /// </summary>
            public IGPSPoint Interpolate(IGPSPoint from, IGPSPoint to, double ratio)
            {
                return new GPSPoint((float)(from.LatitudeDegrees + ((to.LatitudeDegrees - from.LatitudeDegrees) * ratio)),
                    (float)(from.LongitudeDegrees + ((to.LongitudeDegrees - from.LongitudeDegrees) * ratio)),
                    (float)(from.ElevationMeters + ((to.ElevationMeters - from.ElevationMeters) * ratio)));
            }
        }

        #region Private Members

        /// <summary>
        /// Example: 180 gives π. The float arguments widen to double at the call, so the
        /// trigonometry runs in double.
        /// </summary>
        private static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        #endregion

        #region Fields
        /// <summary>
        /// Equatorial and polar radii in meters, plus the flattening. SemiMinorAxis equals
        /// SemiMajorAxis * (1 - Flattening).
        /// </summary>
        private const double SemiMajorAxis = 6378137.0;
        private const double SemiMinorAxis = 6356752.314245;
        private const double Flattening = 1 / 298.257223563;
        /// <summary>
        /// Radius of the sphere used by the fallback when the iteration does not converge.
        /// </summary>
        private const double MeanRadius = 6371008.8;
        /// <summary>
        /// Float storage resolves a longitude near 150 to roughly 1.5e-5 degrees, under 2 m.
        /// </summary>
        private float latitudeDegrees;
        private float longitudeDegrees;
        private float elevationMeters;
        #endregion
    }
}
