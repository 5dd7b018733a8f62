/*
 * Holds one day's forecast: low and high temperatures in Celsius, a condition category, and the
 * condition words left over after parsing.
 */
using System;
using ZoneFiveSoftware.Common.Data.Fitness;

namespace ZoneFiveSoftware.BrareTia.Weather.Wunderground.Database
{
  class DayForecastInfo
  {
    /// <summary>
    /// NaN stands for an unknown temperature, and LocationData.Write leaves such a value out of the
    /// file.
    /// </summary>
    public float LowCelsius = float.NaN;
    public float HighCelsius = float.NaN;
    public WeatherConditions.Type Conditions = WeatherConditions.Type.Unspecified;
    public string ConditionsText = "";

    public DayForecastInfo(float low, float high, WeatherConditions.Type conditions, string conditionsText)
    {
      this.LowCelsius = low;
      this.HighCelsius = high;
      this.Conditions = conditions;
      this.ConditionsText = conditionsText;
    }
  }
}
