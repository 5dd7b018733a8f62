/*
 * Downloads a forecast page and scrapes several days of forecast from its HTML into
 * DayForecastInfo records keyed by date. FetchForecast reads the whole response through
 * QueryServer. ProcessHtml then cuts out the region between two id markers and walks it one day
 * block at a time with FindForecastDay, taking a weekday, a high/low pair and a conditions string
 * from each block. Weekdays are mapped to dates near today, temperatures end up in Celsius, and
 * ParseConditionsText splits the conditions into a WeatherConditions.Type and leftover words.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using ZoneFiveSoftware.Common.Data;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Data.Measurement;
using ZoneFiveSoftware.Common.Visuals;
using ZoneFiveSoftware.BrareTia.Weather.Wunderground.Database;
using System.Diagnostics;
using ZoneFiveSoftware.BrareTia.Weather.Wunderground.UI;

namespace ZoneFiveSoftware.BrareTia.Weather.Wunderground
{
  class WeatherService
  {
    /// <summary>
    /// The site's base address (BRARETIA_WEATHER_URL if set).
    /// </summary>
    internal static string ServiceUrl
    {
      // Only an unset variable falls back to the default address; a variable set to an empty
      // string yields an empty string.
      get { return Environment.GetEnvironmentVariable("BRARETIA_WEATHER_URL") ?? "http://english.wunderground.com"; }
    }

    /// <summary>
    /// Download exceptions are not caught here and reach the caller; a page without the expected
    /// markers gives an empty dictionary.
    /// </summary>
    public static IDictionary<DateTime, DayForecastInfo> FetchForecast(String url)
    {
      string html = WeatherService.QueryServer(url);
      return WeatherService.ProcessHtml(html);
    }

    /// <summary>
    /// Try to query the wunderground server, and download the webpage.
    /// </summary>
    private static string QueryServer(String url)
    {

      Stream stream = null;

      try
      {
        HttpWebRequest request = ConnectionUtils.CreateHttpWebRequest(url, 30);
        request.Referer = ServiceUrl;
        stream = request.GetResponse().GetResponseStream();

        // Position the stream to the beginning
        MemoryStream buff = new MemoryStream();
        // The response is copied into memory in 256-byte chunks until Read returns 0, then decoded
        // as UTF-8 unless a byte order mark says otherwise.
        byte[] chunk = new byte[256];
        int read;
        read = stream.Read(chunk, 0, chunk.Length);
        while (read > 0)
        {
          buff.Write(chunk, 0, read);
          read = stream.Read(chunk, 0, chunk.Length);
        }
        buff.Position = 0;

        StreamReader reader = new StreamReader(buff);
        return reader.ReadToEnd();

      }
      catch (Exception e)
      {
        throw e;
      }
      finally
      {
        // Runs on success and failure alike, so the response stream is closed either way.
        if (stream != null)
          stream.Close();
      }
    }

    /// <summary>
    /// Literal markup fragments that ProcessHtml searches for; if the page's markup no longer
    /// contains one of them, the matching step finds nothing or stops early.
    /// </summary>
    internal class htmlTags
    {
      public static string Start_5Day = "id=\"fct_days\"";
      public static string End_5Day = "id=\"fct_details\"";
      public static string Start_ForecastDay = "<div id=\"fct_day_";
      public static string Start_DayOfWeek = "<div class=\"fctDayDate\">";
      public static string End_DayOfWeek = ",";
      public static string Start_HiLowTemp = "<div class=\"fctHiLow\">";
      public static string End_HiLowTemp = "</div>";
      public static string Start_Conditions = "<div class=\"fctDayConditions\">";
      public static string End_Conditions = "</div>";
    }


    /// <summary>
    /// Parses the downloaded HTML and extracts the needed data.
    /// </summary>
    private static IDictionary<DateTime, DayForecastInfo> ProcessHtml(string html)
    {
      IDictionary<DateTime, DayForecastInfo> ret = new Dictionary<DateTime, DayForecastInfo>();

      // Unless both region markers are found, in that order, nothing is parsed and the result is
      // empty.
      int start5Day = html.IndexOf(htmlTags.Start_5Day);
      if (start5Day == -1)
      {
        return ret;
      }
      int end5Day = html.IndexOf(htmlTags.End_5Day, start5Day);
      if (end5Day == -1)
      {
        return ret;
      }


      // Maps each English weekday name to one of seven consecutive dates, from yesterday to five
      // days ahead, so every name occurs once. Example: run on a Wednesday, "Tuesday" maps to
      // yesterday and "Monday" to five days ahead, so a block named "Tuesday" is never read as six
      // days ahead.
      IDictionary<String, DateTime> weekdays = new Dictionary<String, DateTime>();
      DateTime day = DateTime.Today;
      day = day.AddDays(-1); // since we don't know which day is probably the first, start 1 day earlier to make sure we get everything
      for (int i = 1; i <= 7; i++, day = day.AddDays(1))
      {
        switch (day.DayOfWeek)
        {
          case DayOfWeek.Sunday:
            weekdays.Add("Sunday", day);
            break;
          case DayOfWeek.Monday:
            weekdays.Add("Monday", day);
            break;
          case DayOfWeek.Tuesday:
            weekdays.Add("Tuesday", day);
            break;
          case DayOfWeek.Wednesday:
            weekdays.Add("Wednesday", day);
            break;
          case DayOfWeek.Thursday:
            weekdays.Add("Thursday", day);
            break;
          case DayOfWeek.Friday:
            weekdays.Add("Friday", day);
            break;
          case DayOfWeek.Saturday:
            weekdays.Add("Saturday", day);
            break;
        }
      }

      IList<DateTime> date = new List<DateTime>();
      IList<float> tempMin = new List<float>();
      IList<float> tempMax = new List<float>();
      IList<string> conditionText = new List<string>();

      string parse5Day = html.Substring(start5Day, end5Day - start5Day);

      int currentPos = 0;
      int dayNum = 0;

      // FindForecastDay moves currentPos just past the next day marker; each block runs from there
      // to the following marker, or to the end of the region for the last one.
      bool nextDay = FindForecastDay(parse5Day, ref currentPos);
      while (nextDay)
      {
        int dayStart = currentPos;
        int nextPos = parse5Day.IndexOf(htmlTags.Start_ForecastDay, currentPos);

        string dayStrip = nextPos == -1 ? parse5Day.Substring(currentPos) :
          parse5Day.Substring(currentPos, nextPos - currentPos);

        int startWeekday = dayStrip.IndexOf(htmlTags.Start_DayOfWeek);
        if (startWeekday != -1)
        {
          startWeekday += htmlTags.Start_DayOfWeek.Length;
          int endWeekday = dayStrip.IndexOf(htmlTags.End_DayOfWeek, startWeekday + 1);
          if (endWeekday != -1)
          {
            // The weekday is the text between the date div and the first comma after it; it must
            // equal a map key exactly, including case.
            string weekday = dayStrip.Substring(startWeekday, endWeekday - startWeekday);
            if (weekdays.ContainsKey(weekday))
            {
              // The four lists grow together, with one slot per recognised day. Each slot is
              // seeded with NaN or empty text and then filled at the last index, so index i
              // describes the same day in every list.
              date.Add(weekdays[weekday]);
              tempMin.Add(float.NaN);
              tempMax.Add(float.NaN);
              conditionText.Add("");

              int startHiLow = dayStrip.IndexOf(htmlTags.Start_HiLowTemp);
              if (startHiLow != -1)
              {
                startHiLow += htmlTags.Start_HiLowTemp.Length;
                int endHiLow = dayStrip.IndexOf(htmlTags.End_HiLowTemp, startHiLow + 1);
                if (endHiLow != -1)
                {
                  string rangeStr = dayStrip.Substring(startHiLow, endHiLow - startHiLow);

                  // Group 1 is the first number, stored as the high; group 3 is the number after "
                  // | ", stored as the low; group 7 is an optional unit letter. Example: a span
                  // holding 75 followed by " | 58 &deg; F" gives high 75 and low 58.
                  string pattern = "<span.*>([-]?\\d*[.]?\\d?)</span>( \\| )?([-]?\\d*)?( )?(&deg;)?( )?([FCfc])?";
                  Match match = Regex.Match(rangeStr, pattern);
                  if (match.Success)
                  {
                    for (int groupIdx = 0; groupIdx < match.Groups.Count; groupIdx++)
                    {
                      Trace.Write("G#" + groupIdx + "= " + match.Groups[groupIdx].Value);
                    }

                    double degrees;
                    // An empty or unparsable group leaves the NaN placeholder in place.
                    if (match.Groups.Count > 1 && double.TryParse(match.Groups[1].Value, out degrees))
                    {
                      tempMax[tempMax.Count - 1] = (float)degrees;
                    }
                    if (match.Groups.Count > 3 && double.TryParse(match.Groups[3].Value, out degrees))
                    {
                      tempMin[tempMin.Count - 1] = (float)degrees;
                    }
                    if (match.Groups.Count > 6)
                    {
                      // Group 7 is empty when no unit letter follows, and the numbers are then
                      // taken as Fahrenheit.
                      string tempUnit = match.Groups[7].Value.Trim().ToLower();
                      if (tempUnit == "c")
                      {
                        // convert unit to fahrenheit, since that is
                        // what the rest of the code will expect
                        if (!float.IsNaN(tempMin[tempMin.Count - 1]))
                        {
                          // Celsius values go to Fahrenheit here and come back to Celsius below,
                          // so every value leaves as Celsius: 20 C becomes 68 F, then 20 C again.
                          tempMin[tempMin.Count - 1] = (float)Temperature.Convert(tempMin[tempMin.Count - 1], Temperature.Units.Celsius, Temperature.Units.Fahrenheit);
                        }
                        if (!float.IsNaN(tempMax[tempMax.Count - 1]))
                        {
                          tempMax[tempMax.Count - 1] = (float)Temperature.Convert(tempMax[tempMax.Count - 1], Temperature.Units.Celsius, Temperature.Units.Fahrenheit);
                        }
                      }
                    }
                  }

                  int startCond = dayStrip.IndexOf(htmlTags.Start_Conditions);
                  if (startCond != -1)
                  {
                    startCond += htmlTags.Start_Conditions.Length;
                    int endCond = dayStrip.IndexOf(htmlTags.End_Conditions, startCond + 1);
                    if (endCond != -1)
                    {
                      string cond = dayStrip.Substring(startCond, endCond - startCond);
                      cond = cond.Trim(new char[] { '\t', '\n', ' ' });
                      conditionText[conditionText.Count - 1] = cond;

                      // Only a day whose weekday, temperature block and conditions were all found
                      // moves on from here; once dayNum reaches 6 the loop stops.
                      nextDay = FindForecastDay(parse5Day, ref currentPos);
                      dayNum++;
                      if (dayNum > 5)
                      {
                        nextDay = false;
                      }
                    }
                  }
                }
              }
            }
          }
        }

        // Any early exit above leaves currentPos at dayStart, and without this step the loop would
        // reread the same block forever. A day whose weekday matched still keeps its partly filled
        // slots, for example temperatures with empty conditions text.
        if (currentPos == dayStart)
        {
          // a day that could not be read is passed over, and counts towards the days read
          nextDay = FindForecastDay(parse5Day, ref currentPos) && ++dayNum <= 5;
        }
      }

      // Each slot is converted to Celsius and has its conditions split into a type and leftover
      // words. A day is kept only if at least one of the four values is present.
      for (int i = 0; i < date.Count; i++)
      {
        DateTime forecastDay = date[i].Date;

        float low = float.NaN, high = float.NaN;
        WeatherConditions.Type cond = WeatherConditions.Type.Unspecified;
        String condText = "";

        if (i < tempMax.Count && !float.IsNaN(tempMax[i]))
        {
          high = (float)Temperature.Convert(tempMax[i], Temperature.Units.Fahrenheit, Temperature.Units.Celsius);
        }
        if (i < tempMin.Count && !float.IsNaN(tempMin[i]))
        {
          low = (float)Temperature.Convert(tempMin[i], Temperature.Units.Fahrenheit, Temperature.Units.Celsius);
        }

        if (i < conditionText.Count)
        {
          condText = conditionText[i];
          cond = ParseConditionsText(ref condText);
        }

        if (!float.IsNaN(low) || !float.IsNaN(high) || cond != WeatherConditions.Type.Unspecified
          || condText.Length > 0)
        {
          ret.Add(forecastDay, new DayForecastInfo(low, high, cond, condText));
        }
      }

      return ret;
    }

    /// <summary>
    /// Finds "chance" in any case but removes only the exact-case prefixes, longest first, so
    /// "Chance of Heavy Rain" becomes "Rain" rather than "Heavy Rain". It returns true even when no
    /// prefix was removed.
    /// </summary>
    private static bool CheckAndStripChanceOfText(ref string conditionsText)
    {
      string cond = conditionsText.ToLower();
      if (cond.Contains("chance"))
      {
        conditionsText = conditionsText.Replace("Chance of Heavy ", "");
        conditionsText = conditionsText.Replace("Chance of Light ", "");
        conditionsText = conditionsText.Replace("Chance of ", "");
        return true;
      }
      return false;
    }

    /// <summary>
    /// Branch order sets precedence: snow, haze and fog are tested before thunder and rain, so
    /// "Rain and Snow" becomes Snow with the text "Rain and". Keywords are found in a lower-case
    /// copy, but removal is case-sensitive on the original text, so only the capitalised words
    /// shown are stripped.
    /// </summary>
    private static WeatherConditions.Type ParseConditionsText(ref string conditionsText)
    {
      string cond = conditionsText.ToLower();
      WeatherConditions.Type webCond = WeatherConditions.Type.Unspecified;

      if (cond.Contains("snow"))
      {
        // For snow, haze and fog the chance prefix is dropped from the text without changing the
        // type.
        CheckAndStripChanceOfText(ref conditionsText);
        webCond = WeatherConditions.Type.Snow;
        conditionsText = conditionsText.Replace("Snow", "");
      }
      else if (cond.Contains("haze"))
      {
        CheckAndStripChanceOfText(ref conditionsText);
        webCond = WeatherConditions.Type.Haze;
        conditionsText = conditionsText.Replace("Haze", "");
      }
      else if (cond.Contains("fog"))
      {
        CheckAndStripChanceOfText(ref conditionsText);
        webCond = WeatherConditions.Type.Fog;
        conditionsText = conditionsText.Replace("Fog", "");
      }
      else if (cond.Contains("storm") || cond.Contains("thunder"))
      {
        // Example: "Chance of Thunderstorms" matches "storm", and its prefix is stripped, giving
        // ChanceThunder; removing "Thunder" then leaves "storms" as the text.
        if (WeatherService.CheckAndStripChanceOfText(ref conditionsText))
        {
          webCond = WeatherConditions.Type.ChanceThunder;
        }
        else
        {
          webCond = WeatherConditions.Type.Thunder;
        }
        conditionsText = conditionsText.Replace("T-storms", "");
        conditionsText = conditionsText.Replace("Thunder", "");
      }
      else if (cond.Contains("rain"))
      {
        // Chance is tested first, so a chanced heavy or light rain is reported only as ChanceRain.
        if (WeatherService.CheckAndStripChanceOfText(ref conditionsText))
        {
          webCond = WeatherConditions.Type.ChanceRain;
        }
        else if (cond.Contains("heavy"))
        {
          webCond = WeatherConditions.Type.HeavyRain;
          conditionsText = conditionsText.Replace("Heavy ", "");
        }
        else if (cond.Contains("light") || cond.Contains("scatter"))
        {
          webCond = WeatherConditions.Type.LightRain;
          conditionsText = conditionsText.Replace("Light ", "");
          conditionsText = conditionsText.Replace("Scattered ", "");
        }
        else
        {
          webCond = WeatherConditions.Type.Rain;
        }

        conditionsText = conditionsText.Replace("Rain", "");
      }
      else if (cond.Contains("cloud"))
      {
        // Example: "Partly Cloudy" contains neither "scatter" nor "most", so it becomes
        // PartClouds; removing "Partly " and then "Cloudy" leaves empty text.
        if (cond.Contains("scatter"))
        {
          webCond = WeatherConditions.Type.ScatterClouds;
          conditionsText = conditionsText.Replace("Scattered ", "");
        }
        else if (cond.Contains("most"))
        {
          webCond = WeatherConditions.Type.MostClouds;
          conditionsText = conditionsText.Replace("Mostly ", "");
        }
        else if (cond.Contains("part"))
        {
          webCond = WeatherConditions.Type.PartClouds;
          conditionsText = conditionsText.Replace("Partly ", "");
        }
        else
        {
          webCond = WeatherConditions.Type.Clouds;
        }
        conditionsText = conditionsText.Replace("Clouds", "");
        conditionsText = conditionsText.Replace("Cloudy", "");
      }
      else if (cond.Contains("overcast"))
      {
        webCond = WeatherConditions.Type.Overcast;
        conditionsText = conditionsText.Replace("Overcast", "");
      }
      else if (cond.Contains("sun") || cond.Contains("clear"))
      {
        webCond = WeatherConditions.Type.Clear;
        conditionsText = conditionsText.Replace("Sunny", "");
        conditionsText = conditionsText.Replace("Clear", "");
      }

      // Removing a word from the middle leaves a double space, which is collapsed once before
      // trimming. Text with no recognised keyword stays Unspecified and gets only this cleanup.
      conditionsText = conditionsText.Replace("  ", " ");
      conditionsText = conditionsText.Trim();

      return webCond;
    }

    private static bool FindForecastDay(string html, ref int currentPos)
    {
      // On success currentPos points just past the marker, where the block's text begins; on a
      // miss it is left unchanged and false is returned.
      int pos = html.IndexOf(htmlTags.Start_ForecastDay, currentPos);
      if (pos != -1)
      {
        currentPos = pos + htmlTags.Start_ForecastDay.Length;
        return true;
      }
      return false;
    }
  }
}
