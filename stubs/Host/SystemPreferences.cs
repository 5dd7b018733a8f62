// Stand-in of the host program: the user's preferences, fixed to metric units and the user's culture.
using System;
using System.Globalization;
using ZoneFiveSoftware.Common.Data.Measurement;
using ZoneFiveSoftware.Common.Visuals.Fitness;

namespace BrareTia
{
    public class SystemPreferences : ISystemPreferences
    {
        public CultureInfo UICulture
        {
            get { return CultureInfo.CurrentUICulture; }
        }

        public DayOfWeek StartOfWeek
        {
            get { return CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek; }
        }

        /// <summary>
        /// The stub fixes every unit to a metric one here and below, and reads no setting the user
        /// has chosen.
        /// </summary>
        public Length.Units DistanceUnits
        {
            get { return Length.Units.Kilometer; }
        }

        public Length.Units ElevationUnits
        {
            get { return Length.Units.Meter; }
        }

        public Energy.Units EnergyUnits
        {
            get { return Energy.Units.Kilocalorie; }
        }

        public Temperature.Units TemperatureUnits
        {
            get { return Temperature.Units.Celsius; }
        }

        public Weight.Units WeightUnits
        {
            get { return Weight.Units.Kilogram; }
        }
    }
}
