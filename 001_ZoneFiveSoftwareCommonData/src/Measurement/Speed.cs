using System;
using System.Text;

namespace ZoneFiveSoftware.Common.Data.Measurement
{
    /// <summary>
    /// Method class to represent the speed of an object, which includes both a distance measurement
    /// and a duration measurement.
    /// 
    /// This class evalutes objects as static units of meaurement without storing the original distance
    /// and duration, i.e.
    /// 
    /// 5.5m/min
    /// 0:10:54min/mile
    /// </summary>
    public class Speed
    {
        /// <summary>
        /// Member names are part of the resource keys built in Label.
        /// </summary>
        public enum Units
        {
            Speed,
            Pace
        }

        /// <summary>
        /// Convert the provided distance & duration to a human readable string based on the 
        /// provided speed units, & speed lenth (distance measurement).
        /// </summary>
        public static string ToString(double distanceMeters, TimeSpan duration, Speed.Units speedUnits, Length speedLength, string format)
        {
            // A value cast from outside the enum gives an empty string.
            switch (speedUnits)
            {
                case Speed.Units.Pace:
                    return ToPaceString(distanceMeters, duration, speedLength, format);
                case Speed.Units.Speed:
                    return ToSpeedString(distanceMeters, duration, speedLength, format);
                default:
                    return "";
            }
        }

        /// <summary>
        /// Pace is minutes per speedLength (its Value in its units). Example: 5000 m in 25 min with
        /// a 1 km length gives 5 minutes, formatted from 300 s.
        /// </summary>
        public static string ToPaceString(double distanceMeters, TimeSpan duration, Length speedLength, string format)
        {
            //Round the distace down to the nearest 100th, so we don't
            //get a crazy speed appear due to no overcall distance & duration
            //(some say this is GPS drift)
            if(duration.TotalSeconds > 1 && distanceMeters > 1)
                distanceMeters = Math.Round( distanceMeters, 2);

            //Convert the input distance to the format's units.
            distanceMeters = Length.Convert(distanceMeters, Length.Units.Meter, speedLength.ValueUnits);

            //No duration or distance? return a hypen
            if (duration.TotalSeconds == 0 || distanceMeters == 0)
            {
                return "-";
            }

            //Compute pace (dist. / time) in minutes and convert to time.
            double pace = duration.TotalMinutes / (distanceMeters / speedLength.Value);
            // A NaN distance or length value gets past the zero checks above and is caught here.
            if (double.IsNaN(pace))
            {
                return "-";
            }

            // Seconds are rounded to as many places as the format has characters after its first
            // '.'. A format ending ".ff" keeps 2.
            int decimals = 0;
            int decimalStart = (format == null) ? -1 : format.IndexOf('.');
            if (decimalStart >= 0 && decimalStart < format.Length)
            {
                decimals = format.Length - decimalStart - 1;
            }
            return Time.ToString(TimeSpan.FromSeconds(Math.Round(TimeSpan.FromMinutes(pace).TotalSeconds, decimals)), format);
        }

        public static string ToSpeedString(double distanceMeters, TimeSpan duration, Length speedLength, string format)
        {
            //Round the distace down to the nearest 100th, so we don't
            //get a crazy speed appear due to no overcall distance & duration
            //(some say this is GPS drift)
            if (duration.TotalSeconds > 1 && distanceMeters > 1)
                distanceMeters = Math.Round(distanceMeters, 2);

            //Convert the input distance to the format's units.
            distanceMeters = Length.Convert(distanceMeters, Length.Units.Meter, speedLength.ValueUnits);
            // Speed is speedLength units per hour. Example: 10000 m in 30 min with a 1 km length
            // gives 20. Zero duration or distance formats as 0.
            double speed = 0;

            //No duration or distance? leave the speed at zero
            if (duration.TotalSeconds != 0 && distanceMeters != 0)
            {
                //Compute distance / time.
                speed = (distanceMeters / speedLength.Value) / duration.TotalHours;
            }

            //Ensure that we have a format if none was specified
            if (format == null || format.Length == 0)
            {
                format = "N1";
            }

            return speed.ToString(format);
        }

        /// <summary>
        /// Get a human readable unit string given the unit types
        /// for speed & length.
        /// </summary>
        public static string Label(Speed.Units speedUnits, Length speedLength)
        {
            return Label(speedUnits, speedLength, true);
        }

        /// <summary>
        /// Get a human readable unit string given the unit types
        /// for speed & length.
        /// </summary>
        public static string Label(Speed.Units speedUnits, Length speedLength, bool hideMinutes)
        {
            // A NaN or zero length is treated as 1, and the value is rounded to 2 places, so 1.004
            // counts as 1.
            double value = speedLength.Value;
            Length.Units units = speedLength.ValueUnits;

            if (double.IsNaN(value) || value == 0)
                value = 1;

            //Round the value off.
            value = Math.Round(value, 2);

            //Attempt to get a string from the resources indicating the unit string override if
            //a single has been provided.  Overrides take precedence when the value == 1 otherwise
            //we need to compute the value portion of the label.
            if (value == 1)
            {
                string key = "Measurement_Speed_" + speedUnits.ToString() + "_" + units.ToString();
                string resource = Properties.Resources.ResourceManager.GetString(key);
                // A null or empty override falls through to the composed format below.
                if (resource != null && resource.Length > 0)
                {
                    return resource;
                }
            }

            //Compute the string for the certain formats.
            string minuteLabel = speedUnits == Speed.Units.Pace ? Time.LabelAbbr(Time.TimeRange.Minute) : "";
            string separator = "/";
            string quantity = "";
            // For values other than 1, the quantity is shown, for example "0.5 ". With
            // hideMinutes, the pace label also drops its minute unit and separator.
            if (value != 1)
            {
                if (hideMinutes)
                {
                    minuteLabel = "";
                    separator = "";
                }
                quantity = value.ToString() + " ";
            }

            //Finalized the string with the distance type inserted.
            switch (speedUnits)
            {
                case Speed.Units.Speed:
                    return string.Format(Properties.Resources.Measurement_Speed_Speed_Format, quantity, Length.LabelAbbr(units), Time.LabelAbbr(Time.TimeRange.Hour));
                case Speed.Units.Pace:
                    return string.Format(Properties.Resources.Measurement_Speed_Pace_Format, quantity, Length.LabelAbbr(units), minuteLabel, separator);
            }

            // This is reached only for a value cast from outside the enum.
            return "";
        }
    }
}
