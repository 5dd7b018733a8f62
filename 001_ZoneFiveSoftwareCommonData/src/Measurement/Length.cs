using System;

namespace ZoneFiveSoftware.Common.Data.Measurement
{
    /// <summary>
    /// Represents a measurment unit of length (distance)
    /// </summary>
    public class Length
    {
        public enum Units
        {
            Centimeter,
            Meter,
            Kilometer,
            Yard,
            Mile
        }

        private double value;
        private Units units;

        /// <summary>
        /// New instance of the length object with the specified value and units type
        /// </summary>
        public Length(double value, Units units)
        {
            this.value = value;
            this.units = units;
        }

        /// <summary>
        /// Get the length value in the units provided
        /// </summary>
        public double Value
        {
            get { return value; }
        }

        /// <summary>
        /// Get the current length units
        /// </summary>
        public Units ValueUnits
        {
            get { return units; }
        }

        /// <summary>
        /// Convert a length value in the 'from' units to the 'to' units
        /// </summary>
        public static double Convert(double value, Units from, Units to)
        {
            if (from == to)
            {
                return value;
            }
            return value * MetersPerUnit(from) / MetersPerUnit(to);
        }

        /// <summary>
        /// Get the string representation of the specified length value given the units type,
        /// and a specific string format conversion.  A format ending in "U" appends the units label,
        /// one ending in "u" the units abbreviation.
        /// </summary>
        public static string ToString(double value, Units units, string format)
        {
            bool wantUnits = format.EndsWith("U");
            bool wantAbbr = format.EndsWith("u");

            if (wantUnits || wantAbbr)
            {
                format = format.Remove(format.Length - 1, 1);
            }

            string ret = value.ToString(format);

            if (wantUnits)
            {
                ret = ret + " " + LabelPlural(units);
            }
            else if (wantAbbr)
            {
                ret = ret + " " + LabelAbbr(units);
            }

            return ret;
        }

        public static string LabelPlural(Units units)
        {
            return Properties.Resources.ResourceManager.GetString("Measurement_Length_" + units.ToString() + "_Plural");
        }

        public static string LabelAbbr(Units units)
        {
            return Properties.Resources.ResourceManager.GetString("Measurement_Length_" + units.ToString() + "_Abbr");
        }

        private static double MetersPerUnit(Units units)
        {
            switch (units)
            {
                case Units.Centimeter:
                    return 0.01;
                case Units.Kilometer:
                    return 1000;
                case Units.Yard:
                    return 0.9144;
                case Units.Mile:
                    return 1609.344;
                default:
                    return 1;
            }
        }
    }
}
