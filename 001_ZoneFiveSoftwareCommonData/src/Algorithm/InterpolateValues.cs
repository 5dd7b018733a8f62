using System;

namespace ZoneFiveSoftware.Common.Data.Algorithm
{
    /// <summary>
    /// Calculates a value lying between two values of a data series.
    /// </summary>
    public interface IInterpolateValues<T>
    {
        /// <summary>
        /// Returns the value at the given ratio (0 = from, 1 = to) of the way between two values.
        /// </summary>
        T Interpolate(T from, T to, double ratio);
    }

    /// <summary>
    /// Interpolators for the common value types of data series.
    /// </summary>
    public class InterpolateValues
    {
        private InterpolateValues()
        {
        }

        /// <summary>
        /// Linear interpolation between two float values.
        /// </summary>
        public class Float : IInterpolateValues<float>
        {
            public float Interpolate(float from, float to, double ratio)
            {
                return (float)(from + ((to - from) * ratio));
            }
        }
    }
}
