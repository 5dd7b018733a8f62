using System;
using System.Collections.Generic;
using System.Xml;
using System.Collections;
using System.IO;

using ZoneFiveSoftware.Common.Data.Fitness;

namespace ZoneFiveSoftware.BrareTia.Weather.Wunderground.Database
{
  /// <summary>
  /// Reads and writes the forecast file for one location. Entries are keyed by calendar date.
  /// </summary>
  class LocationData
  {
    /// <summary>
    /// Container for all xml constants that are used. The attribute names
    /// and tag names are in this class to make it easier to change at some point,
    /// if this should be required.
    /// </summary>
    class xmlTags
    {
      public const string rootElement = "WeatherDatabase";
      public const string date = "date";
      public const string low = "low";
      public const string high = "high";
      public const string conditions = "conditions";
      public const string conditionsText = "conditionsText";

      public const string Forecast = "Forecast";
      public const string Day = "Day";
    }

    /// <summary>
    /// Read weather location data from the specified file. The return format is
    /// a dictionary with key = date, value = DayForecastInfo
    /// </summary>
    public static IDictionary<DateTime, DayForecastInfo> Read(string filename)
    {
      IDictionary<DateTime, DayForecastInfo> ret = new Dictionary<DateTime, DayForecastInfo>();

      // A missing file gives an empty dictionary, not an error.
      if (!File.Exists(filename))
      {
        return ret;
      }

      // Any load or parse failure is swallowed, and the days read before it are returned.
      try
      {
        // Read forecast database
        XmlDocument doc = new XmlDocument();
        doc.XmlResolver = null;
        doc.Load(filename);
        XmlElement root = doc.DocumentElement;
        // Create a namespace manager so we can read the rootnode
        XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
        // Write puts a default xmlns on the root. The XPath therefore needs a prefix bound to the
        // same namespace, because unprefixed names would match nothing.
        nsmgr.AddNamespace("ns", Plugin.Namespace);
        XmlNodeList forecastList = root.SelectNodes("ns:Forecast/ns:Day", nsmgr);

        foreach (XmlElement forecast in forecastList)
        {
          String date = forecast.GetAttribute(xmlTags.date);
          String low = forecast.GetAttribute(xmlTags.low);
          String high = forecast.GetAttribute(xmlTags.high);
          String conditions = forecast.GetAttribute(xmlTags.conditions);
          String conditionsText = forecast.GetAttribute(xmlTags.conditionsText);

          // Dates use the Year.Month.Day form that Write produces, without zero padding. Values
          // without exactly three parts are skipped. A non-numeric or out-of-range part ends the
          // whole read through the outer catch.
          String[] dateParts = date.Split('.');
          if (dateParts.Length == 3)
          {
            DateTime parsedDate = new DateTime(int.Parse(dateParts[0]), int.Parse(dateParts[1]), int.Parse(dateParts[2])).Date;

            // The first entry for a date wins, and later duplicates are ignored.
            if (!ret.ContainsKey(parsedDate))
            {
              float lowNum = float.NaN, highNum = float.NaN;
              WeatherConditions.Type condType = WeatherConditions.Type.Unspecified;
              // An empty or unparsable attribute keeps the NaN or Unspecified default instead of
              // dropping the day.
              if (low.Length > 0)
              {
                try { lowNum = XmlConvert.ToSingle(low); }
                catch { }
              }
              if (high.Length > 0)
              {
                try { highNum = XmlConvert.ToSingle(high); }
                catch { }
              }

              if (conditions.Length > 0)
              {
                try { condType = (WeatherConditions.Type)Enum.Parse(typeof(WeatherConditions.Type), conditions); }
                catch { }
              }

              ret.Add(parsedDate, new DayForecastInfo(lowNum, highNum, condType, conditionsText));
            }
          }
        }
      }
      catch (Exception){ }

      return ret;
    }

    /// <summary>
    /// Merge the new weather location data with the data already in the specified
    /// file and write the result back, dropping days older than keepDays.
    /// </summary>
    public static void Write(String filename, IDictionary<DateTime, DayForecastInfo> newData, int keepDays)
    {
      // Empty new data leaves the file untouched, so old days are not pruned either.
      if (newData.Count == 0) {
        return;
      }

      try
      {
        
        IDictionary<DateTime, DayForecastInfo> existingData = Read(filename);

        // loop through the new data and either 
        // - update existing entry
        // - insert new data
        foreach(KeyValuePair<DateTime, DayForecastInfo> kvp in newData)
        {
          // The existing entry is overwritten field by field, so a NaN or Unspecified in the new
          // data replaces a known value.
          if (existingData.ContainsKey(kvp.Key))
          {
            DayForecastInfo di = existingData[kvp.Key];
            di.LowCelsius = kvp.Value.LowCelsius;
            di.HighCelsius = kvp.Value.HighCelsius;
            di.Conditions = kvp.Value.Conditions;
            di.ConditionsText = kvp.Value.ConditionsText;
          }
          else
          {
            existingData.Add(kvp.Key, kvp.Value);
          }
        }


        // Write only data with date >= oldest
        if (keepDays == 0)
        {
          // Zero means the default of 30 days.
          keepDays = 30;
        }

        // For example, keepDays 90 keeps today and the 90 days before it, as long as they are
        // present in the merged data.
        DateTime oldest = DateTime.Today.AddDays(-keepDays);

        // If file exists, will overwrite.  Create folders if needed.
        Directory.CreateDirectory(Path.GetDirectoryName(filename));

        XmlDocument doc = new XmlDocument();
        // Write down the XMLDeclaration
        XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
        // DocumentElement is still null here, so the declaration is appended first and the root,
        // appended at the end, follows it.
        doc.InsertBefore(xmldecl, doc.DocumentElement);
        // Create the root element
        XmlElement root = doc.CreateElement(xmlTags.rootElement);
        // The elements are created without a namespace. This attribute makes the saved file
        // declare the namespace that Read queries with.
        root.SetAttribute("xmlns", Plugin.Namespace);
        XmlElement weather = doc.CreateElement(xmlTags.Forecast);
        root.AppendChild(weather);

        XmlElement forecast;
        foreach (KeyValuePair<DateTime, DayForecastInfo> kvp in existingData)
        {
          if (kvp.Key >= oldest)
          {
            forecast = doc.CreateElement(xmlTags.Day);
            weather.AppendChild(forecast);
            // This must stay in the format Read splits on '.'.
            forecast.SetAttribute(xmlTags.date, kvp.Key.Year + "." + kvp.Key.Month + "." + kvp.Key.Day);
            // NaN and Unspecified are omitted, so Read restores them as its defaults.
            if (!float.IsNaN(kvp.Value.LowCelsius))
            {
              forecast.SetAttribute(xmlTags.low, XmlConvert.ToString(kvp.Value.LowCelsius));
            }
            if (!float.IsNaN(kvp.Value.HighCelsius))
            {
              forecast.SetAttribute(xmlTags.high, XmlConvert.ToString(kvp.Value.HighCelsius));
            }
            if (kvp.Value.Conditions != WeatherConditions.Type.Unspecified)
            {
              forecast.SetAttribute(xmlTags.conditions, kvp.Value.Conditions.ToString());
            }
            forecast.SetAttribute(xmlTags.conditionsText, kvp.Value.ConditionsText);
          }
        }

        doc.AppendChild(root);
        // The whole file is replaced. Any failure is swallowed silently.
        doc.Save(filename);
      }
      catch
      {
      }
    }

  }
}
