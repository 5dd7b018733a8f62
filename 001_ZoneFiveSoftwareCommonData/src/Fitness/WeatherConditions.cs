using System;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    public class WeatherConditions
    {
        /// <summary>
        /// Label builds its resource key from the member name, so renaming a member changes which
        /// resource it reads.
        /// </summary>
        public enum Type
        {
            Clear = 0,
            ScatterClouds = 1,
            PartClouds = 2,
            Overcast = 3,
            MostClouds = 4,
            Clouds = 5,
            ChanceRain = 6,
            LightRain = 7,
            Rain = 8,
            HeavyRain = 9,
            ChanceThunder = 10,
            Thunder = 11,
            Snow = 12,
            Haze = 13,
            Fog = 14,
            Unspecified = 15
        }

        /// <summary>
        /// Gets the localized label for a weather condition type.
        /// </summary>
        /// <param name="type"></param>
        /// <returns>The label, or an empty string if it could not be found.</returns>
        public static string Label(Type type)
        {
            try
            {
                // The key is the prefix plus the member name, for example
                // "WeatherConditions_Type_LightRain". A missing key and a lookup exception both
                // give an empty string.
                return ZoneFiveSoftware.Common.Properties.Resources.ResourceManager.GetString("WeatherConditions_Type_" + type.ToString()) ?? "";
            }
            catch
            {
                return "";
            }
        }
    }
}
