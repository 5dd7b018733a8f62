// Stand-in of the host program's plug-in API: only the members the plug-ins call.
using System;
using System.Globalization;
using ZoneFiveSoftware.Common.Data.Measurement;

namespace ZoneFiveSoftware.Common.Visuals.Fitness
{
    /// <summary>
    /// The user's language, units and calendar choices.
    /// </summary>
    public interface ISystemPreferences
    {
        CultureInfo UICulture { get; }
        DayOfWeek StartOfWeek { get; }
        Length.Units DistanceUnits { get; }
        Length.Units ElevationUnits { get; }
        Energy.Units EnergyUnits { get; }
        Temperature.Units TemperatureUnits { get; }
        Weight.Units WeightUnits { get; }
    }
}
