using System;
using System.Collections.Generic;
using System.Text;

namespace ZoneFiveSoftware.Common.Data.Measurement
{
   /// <summary>
   /// Represents a measurment unit of temperature
   /// </summary>
   public class Temperature
   {
      private double value;
      private Units units;

      /// <summary>
      /// New instance of the temperature object with the specified value and units type
      /// </summary>
      public Temperature(double value, Units units)
      {
         this.value = value;
         this.units = units;
      }

      /// <summary>
      /// Get the temperature value in the units provided
      /// </summary>
      public double Value
      {
         get { return value; }
      }

      /// <summary>
      /// Get the current temperature units
      /// </summary>
      public Units ValueUnits
      {
         get { return units; }
      }

      /// <summary>
      /// Get the string value representation of this unit
      /// using the default format
      /// </summary>
      public override string ToString()
      {
         return ToString(string.Empty);
      }

      /// <summary>
      /// Return the current temperature value in the provided native units
      /// properly formatted.
      /// </summary>
      public string ToString(string format)
      {
         return ToString(value, units, format);
      }

      /// <summary>
      /// Convert a temperature value in the 'from' units to the 'to' units
      /// </summary>
      public static double Convert(double value, Units from, Units to)
      {
         if (from == to)
         {
            return value;
         }

         // Conversion goes through Celsius. Example: 212 °F gives 100 °C, and 100 °C gives 212 °F.
         switch (from)
         {
            case Units.Fahrenheit:
               //Convert from F to C
               value = (value - 32.0) * (5.0 / 9.0);
               break;
         }
         switch (to)
         {
            case Units.Fahrenheit:
               //Convert from C to F
               value = (1.8 * value) + 32.0;
               break;
         }
         return value;
      }

      /// <summary>
      /// Get the string representation of the specified temperatre value given the units type,
      /// using the default format for string conversion
      /// </summary>
      public static string ToString(double value, Units from)
      {
         return ToString(value, from, string.Empty);
      }

      /// <summary>
      /// Get the string representation of the specified temperatre value given the units type,
      /// and a specific string format conversion
      /// </summary>
      public static string ToString(double value, Units from, string format)
      {
         // The format must not be null. A trailing "U" appends the full label and a trailing "u"
         // appends the abbreviation. The letter is stripped first, so "N1u" formats with "N1". An
         // empty format uses the general numeric format with no label.
         bool wantUnits = format.EndsWith("U");
         bool wantAbbr = format.EndsWith("u");

         if (wantUnits || wantAbbr)
         {
            format = format.Remove(format.Length - 1, 1);
         }

         string ret = value.ToString(format);

         if (wantUnits)
         {
            ret = ret + " " + Label(from);
         }
         else if (wantAbbr)
         {
            ret = ret + " " + LabelAbbr(from);
         }

         return ret;
      }

      /// <summary>
      /// Member names are part of the resource keys built in Label and LabelAbbr.
      /// </summary>
      public enum Units
      {
         Fahrenheit,
         Celsius
      };

      /// <summary>
      /// Parse a string with explicit or implicit Celsius units
      /// into a float protecting against bad parse values
      /// </summary>
      public static float ParseTemperatureCelsiusText(string text, Units units)
      {
         //Compute the temperature units, removing units (if specified) from the text string.
         string unitText;
         // Each unit's abbreviation, without the degree sign, is searched for as written and then
         // lower-cased. A later match in enum order overrides an earlier one. If nothing matches,
         // the passed units are used.
         foreach (Units unit in Enum.GetValues(typeof(Units)))
         {
            unitText = LabelAbbr(unit);
            unitText = unitText.Replace("°", "");
            
            if (text.Contains(unitText))
            {
               units = unit;
               text = text.Replace(unitText, "");
            }

            unitText = unitText.ToLower();
            if (text.Contains(unitText))
            {
               units = unit;
               text = text.Replace(unitText, "");
            }
         }

         text = text.Replace("°", "");
         text = text.Trim();

         // Text left empty after stripping gives NaN. Any other text double.Parse cannot read
         // throws, because nothing here catches it.
         if (text.Length == 0)
         {
            return float.NaN;
         }

         return (float)Convert(double.Parse(text), units, Units.Celsius);
      }

      public static string Label(Units units)
      {
         return Properties.Resources.ResourceManager.GetString("Measurement_Temperature_" + units.ToString());
      }

      public static string LabelAbbr(Units units)
      {
         return Properties.Resources.ResourceManager.GetString("Measurement_Temperature_" + units.ToString() + "_Abbr");
      }
   }
}
