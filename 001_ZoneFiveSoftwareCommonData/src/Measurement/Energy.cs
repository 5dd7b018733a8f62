using System;
using System.Text;

namespace ZoneFiveSoftware.Common.Data.Measurement
{
   /// <summary>
   /// Represents a measurment unit of energy, used in measuring Calories burned
   /// </summary>
   public class Energy
   {
      /// <summary>
      /// Member names are part of the resource keys built in Label.
      /// </summary>
      public enum Units
      {
         Kilocalorie,
         Kilojoule
      }

      //Default conversion from kilojoules to Kilocalories
      private const double Convert_Kilojoule_Kilocalorie = 0.2390057361376673;
      /// <summary>
      /// This is kilojoules per kilocalorie. The constant above is its reciprocal, 1 / 4.184.
      /// </summary>
      private const double Convert_Kilocalorie_Kilojoule = 4.184;

      private double value;
      private Units units;

      /// <summary>
      /// New instance of the Energy object with the speified value and units type
      /// </summary>
      public Energy(double value, Units units)
      {
         this.value = value;
         this.units = units;
      }

      /// <summary>
      /// Get the Energy measurement in the provided units
      /// </summary>
      public double Value
      {
         get { return value; }
      }

      /// <summary>
      /// Get the current Energy measurement units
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
      /// Return the current Energy value in the provided native units.
      /// properly formatted.
      /// </summary>
      /// <param name="format">
      /// Formatting string for the display
      /// </param>
      public string ToString(string format)
      {
         // A null or empty format falls back to "N1", which gives one decimal with group
         // separators in the current culture.
         if ((format == null) || (format.Length == 0))
         {
            format = "N1";
         }
         return value.ToString(format);
      }

      /// <summary>
      /// Convert an energy value in the 'from' units to the 'to' units
      /// </summary>
      public static double Convert(double value, Units from, Units to)
      {
         if (from == to)
         {
            return value;
         }

         // Conversion goes through kilocalories: the value is first normalized to kcal, then
         // converted to the target. Example: 100 kJ gives about 23.9 kcal, and 10 kcal gives 41.84
         // kJ.
         switch (from)
         {
            case Units.Kilojoule:
               //Convert from J to Cal
               value = value * Convert_Kilojoule_Kilocalorie;
               break;
         }
         switch (to)
         {
            case Units.Kilojoule:
               //Convert from Cal to J
               value = value / Convert_Kilojoule_Kilocalorie;
               break;
         }
         return value;
      }

      /// <summary>
      /// Convert an amount of energy in the provided text +  optionally the provided units
      /// (defaults to kilocalories) to kilocalories. Returns 0 on error.
      /// </summary>
      public static double ParseEnergyKilocalories(string text, Units defaultUnits)
      {
         // Any exception returns 0, including one from null text.
         try
         {
            text = text.Trim();
            if (text.Length == 0)
            {
               return 0;
            }

            //Extract a units string, if provided.
            int lastNumeral = text.LastIndexOfAny("0123456789".ToCharArray());
            // Text ending in a digit is treated as a bare number in defaultUnits.
            if (lastNumeral == text.Length - 1)
            {
               double val = double.Parse(text);
               return Convert(val, defaultUnits, Units.Kilocalorie);
            }

            // When the text has no digit, lastNumeral is -1 and valtext is empty, so the method
            // falls through to return 0.
            string valtext = text.Substring(0, lastNumeral + 1);
            double quantity;
            Units units;
            string unittext;
            
            if (valtext.Length > 0)
            {
               quantity = double.Parse(valtext);
               units = defaultUnits;
               // Spaces and periods are trimmed from the suffix and it is lower-cased. An
               // unrecognized suffix keeps defaultUnits. Example: "500 kJ." gives about 119.5
               // kcal.
               unittext = text.Substring(lastNumeral + 1).Trim(" .".ToCharArray()).ToLower();
               if (unittext == "kj")
               {
                  units = Units.Kilojoule;
               }
               else if (unittext == "c" || unittext == "kc" || unittext == "kcal" || unittext == "cal" || unittext == "cals")
               {
                  units = Units.Kilocalorie;
               }
               return Convert(quantity, units, Units.Kilocalorie);
            }
         }
         catch
         {
         }
         return 0;
      }

      public static string Label(Units units)
      {
         return Properties.Resources.ResourceManager.GetString("Measurement_Energy_" + units.ToString());
      }
   }
}
