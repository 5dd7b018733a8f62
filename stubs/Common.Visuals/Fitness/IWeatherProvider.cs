// Stand-in of the host program's plug-in API: only the members the plug-ins call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Data.GPS;

namespace ZoneFiveSoftware.Common.Visuals.Fitness
{
    public interface IWeatherProvider
    {
        Guid Id { get; }
        string Name { get; }

        /// <summary>
        /// Checks a typed location; may rewrite it. False if it could not be found.
        /// </summary>
        bool ResolveLocation(ref string location);

        string GetConfigurationDisplayText(string location, string configuration);
        bool CanChangeConfiguration(string location, string configuration);
        bool ChangeConfiguration(string location, ref string configuration);

        /// <summary>
        /// The weather at a time, or null if not known.
        /// </summary>
        IWeatherInfo GetWeatherInfo(string location, string configuration, DateTime time, IGPSLocation gpsLocation);

        /// <summary>
        /// The forecast for a day; false if there is none.
        /// </summary>
        bool GetForecastInfo(string location, string configuration, DateTime day, out float highCelsius, out float lowCelsius, out WeatherConditions.Type conditions, out string conditionsText);
    }

    public interface IWeatherInfo : INotifyPropertyChanged
    {
        WeatherConditions.Type Conditions { get; set; }
        string ConditionsNotes { get; set; }
        string ConditionsText { get; set; }
        float CurentDirectionDegrees { get; set; }
        float CurentSpeedKilometersPerHour { get; set; }
        float HumidityPercent { get; set; }
        float TemperatureCelsius { get; set; }
        float WindDirectionDegrees { get; set; }
        float WindSpeedKilometersPerHour { get; set; }
        bool QueueEvents { get; set; }
    }

    public interface IExtendWeatherProviders
    {
        IList<IWeatherProvider> WeatherProviders { get; }
    }
}
