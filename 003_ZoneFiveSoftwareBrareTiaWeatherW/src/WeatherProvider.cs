/*
 * Connects the plugin's forecast database to the host's weather-provider interface.
 * ResolveLocation turns a location into a server URL through LocationResolver and stores it on
 * Plugin.Instance, and a changed URL starts a new download. GetWeatherInfo and GetForecastInfo
 * then look up a day in Plugin.Instance.Database. They return null or false while no URL is set or
 * when no forecast exists for that day. Configuration is not supported, and results are returned
 * in WeatherHistoryInfo with unknown fields left as NaN or Unspecified.
 */
using System;

using ZoneFiveSoftware.Common.Visuals;
using ZoneFiveSoftware.Common.Visuals.Fitness;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Data.GPS;

namespace ZoneFiveSoftware.BrareTia.Weather.Wunderground
{
  class WeatherProvider : IWeatherProvider
  {
    public Guid Id
    {
      get { return new Guid("6080c4da-fa66-4683-a2d3-62e1a7228ebe"); }
    }

    public String Name
    {
      get { return "BrareTia World Weather"; }
    }

    /// <summary>
    /// Returns true when the location is blank or resolves to a server, and false otherwise;
    /// location is passed by reference, so the resolver may rewrite it.
    /// </summary>
    public bool ResolveLocation(ref string location)
    {
      //If location has zero length, clear the server URL to stop the database download.
      if (location.Trim().Length == 0)
      {
        // Whitespace-only input becomes an empty string, so the stored location agrees with the
        // cleared URL.
        location = "";
        Plugin.Instance.ServerUrl = "";
        return true;
      }

      //Try to find a server
      String url = LocationResolver.ResolveLocation(ref location);
      // An empty URL from the resolver means no match, and a non-empty one becomes the server URL.
      if (url.Length > 0)
      {
        Plugin.Instance.ServerUrl = url;
        return true;
      }

      //Location could not be found.
      return false;
    }

    /// <summary>
    /// Configuration is not supported, so there is no text to show for it.
    /// </summary>
    public string GetConfigurationDisplayText(string location, string configuration)
    {
      return "";
    }

    public bool CanChangeConfiguration(string location, string configuration)
    {
      return false;
    }

    /// <summary>
    /// Reports success but leaves the configuration string untouched.
    /// </summary>
    public bool ChangeConfiguration(string location, ref string configuration)
    {
      return true;
    }

    public IWeatherInfo GetWeatherInfo(string location, string configuration, DateTime time, IGPSLocation gpsLocation)
    {

      // Without a server URL, no lookup is attempted and the host gets null.
      if (Plugin.Instance.ServerUrl.Length == 0)
        return null;

      Database.DayForecastInfo info = Plugin.Instance.Database.ForecastForDay(time);
      if (info != null)
      {
        WeatherHistoryInfo historyInfo = new WeatherHistoryInfo();
        historyInfo.Conditions = info.Conditions;
        historyInfo.ConditionsText = info.ConditionsText;
        // IWeatherInfo carries one temperature, so the day's high is reported and the low is
        // dropped. Wind, humidity and current fields stay NaN.
        historyInfo.TemperatureCelsius = info.HighCelsius;
        return historyInfo;
      }
      
      return null;

    }

    /// <summary>
    /// Returns true only when a forecast for the day is found; on false, every output keeps the
    /// unknown values set first.
    /// </summary>
    public bool GetForecastInfo(string location, string configuration, DateTime day, out float highCelsius, out float lowCelsius, out WeatherConditions.Type conditions, out string conditionsText)
    {
      //Unknown values in case something goes wrong.
      highCelsius = float.NaN;
      lowCelsius = float.NaN;
      conditions = WeatherConditions.Type.Unspecified;
      conditionsText = "";

      //Bail if we can't connect to a server
      if (Plugin.Instance.ServerUrl.Length == 0)
        return false;

      // Same lookup as GetWeatherInfo, but both high and low are passed back along with the
      // conditions.
      Database.DayForecastInfo info = Plugin.Instance.Database.ForecastForDay(day);
      if (info != null)
      {
        conditions = info.Conditions;
        conditionsText = info.ConditionsText;
        highCelsius = info.HighCelsius;
        lowCelsius = info.LowCelsius;
        return true;
      }

      return false;
      
    }

    /// <summary>
    /// Holds one day's values for the host. Fields start as NaN or Unspecified, so readings the
    /// forecast doesn't supply read as unknown.
    /// </summary>
    class WeatherHistoryInfo : IWeatherInfo
    {
      WeatherConditions.Type conditions = WeatherConditions.Type.Unspecified;
      string conditionsNotes = "";
      string conditionsText = "";
      float curentDirectionDegrees = float.NaN;
      float curentSpeedKilometersPerHour = float.NaN;
      float humidityPercent = float.NaN;
      float temperatureCelsius = float.NaN;
      float windDirectionDegrees = float.NaN;
      float windSpeedKilometersPerHour = float.NaN;
      
      public WeatherHistoryInfo()
      {       
        //If there was a change, send the notification that all properties have changed.
        if (PropertyChanged != null)
          PropertyChanged(null, null);
      }

      #region IWeatherInfo Members
      public WeatherConditions.Type Conditions
      {
        get { return conditions; }
        set { conditions = value; }
      }
      public string ConditionsNotes
      {
        get { return conditionsNotes; }
        set { conditionsNotes = value; }
      }
      public string ConditionsText
      {
        get { return conditionsText; }
        set { conditionsText = value; }
      }
      public float CurentDirectionDegrees
      {
        get { return curentDirectionDegrees; }
        set { curentDirectionDegrees = value; }
      }
      public float CurentSpeedKilometersPerHour
      {
        get { return curentSpeedKilometersPerHour; }
        set { curentSpeedKilometersPerHour = value; }
      }
      public float HumidityPercent
      {
        get { return humidityPercent; }
        set { humidityPercent = value; }
      }
      public float TemperatureCelsius
      {
        get { return temperatureCelsius; }
        set { temperatureCelsius = value; }
      }
      public float WindDirectionDegrees
      {
        get { return windDirectionDegrees; }
        set { windDirectionDegrees = value; }
      }
      public float WindSpeedKilometersPerHour
      {
        get { return windSpeedKilometersPerHour; }
        set { windSpeedKilometersPerHour = value; }
      }
      #endregion

      #region INotifyPropertyChanged Members
      public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

      private bool queueEvents = false;
      public bool QueueEvents
      {
        get { return queueEvents; }
        set { queueEvents = value; }
      }
      #endregion

    }
  }
}
