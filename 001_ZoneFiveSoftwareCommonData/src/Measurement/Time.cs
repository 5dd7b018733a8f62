using System;
using System.Text;

namespace ZoneFiveSoftware.Common.Data.Measurement
{
	/// <summary>
	/// Static utility class for Time-related conversions.
	/// </summary>
	public class Time
	{
		/// <summary>
		/// Highest level of time units
		/// </summary>
		public enum TimeRange
		{
			/// <summary>
			/// Milliseconds (of a second)
			/// </summary>
			Millisecond = -1,
			/// <summary>
			/// Seconds
			/// </summary>
			Second,
			/// <summary>
			/// Minutes
			/// </summary>
			Minute,
			/// <summary>
			/// Hours
			/// </summary>
			Hour,
			/// <summary>
			/// Days
			/// </summary>
			Day,
			/// <summary>
			/// Weeks
			/// </summary>
			Week,
			/// <summary>
			/// Months
			/// </summary>
			Month,
			/// <summary>
			/// Years
			/// </summary>
			Year
		}

		/// <summary>
		/// Time of day
		/// </summary>
		public enum TimeOfDay
		{
			/// <summary>
			/// Morning time period (4:00 - 11:00)
			/// </summary>
			Morning,
			/// <summary>
			/// Midday time period (11:00 - 14:00)
			/// </summary>
			Midday,
			/// <summary>
			/// Afternoon time period (14:00 - 17:30)
			/// </summary>
			Afternoon,
			/// <summary>
			/// Evening time period (17:30 - 21:00)
			/// </summary>
			Evening,
			/// <summary>
			/// Night time period (21:00 - 4:00)
			/// </summary>
			Night,
			/// <summary>
			/// Unspecified (such as for a "null" reading)
			/// </summary>
			Unspecified
		}

		/// <summary>
		/// Returns the <see cref="TimeOfDay"/> for the given input
		/// </summary>
		/// <param name="date">Date to evaluate.</param>
		/// <returns>Value for that time of day.</returns>
		public static TimeOfDay FromDateTime(DateTime date)
		{
			// Checks run from latest to earliest hour, so each band needs only its lower bound.
			// 17:30 splits Afternoon from Evening by minute, and hours 0 to 3 fall back to Night.
			if (date.Hour >= 21)
				return TimeOfDay.Night;
			else if (date.Hour > 17 || (date.Hour == 17 && date.Minute >= 30))
				return TimeOfDay.Evening;
			else if (date.Hour >= 14)
				return TimeOfDay.Afternoon;
			else if (date.Hour >= 11)
				return TimeOfDay.Midday;
			else if (date.Hour >= 4)
				return TimeOfDay.Morning;
			else return TimeOfDay.Night;
		}

		/// <summary>
		/// Converts a <see cref="TimeSpan"/> to a string; defaults to "0:00" format.
		/// </summary>
		/// <param name="time">Time to convert.</param>
		/// <returns>String representation of the specified time.</returns>
		public static string ToString(TimeSpan time)
		{
			return ToString(time, "");
		}

		/// <summary>
		/// Converts a TimeSpan to a string using the specified format.
		/// Format is in a form similar to number, ie the number of digits before
		/// the decimal determines how many digits every value has (with padding).
		/// Thus format of "0:00:00" => 2,1,5 results in "02:01:05".
		/// </summary>
		/// <param name="time">Time to convert.</param>
		/// <param name="format">Format specification.</param>
		/// <returns>String representation of the specified time.</returns>
		public static string ToString(TimeSpan time, string format)
		{
			// An empty format means minutes and seconds, so zero shows as "0:00".
			if (format == null || format.Length == 0)
				format = "0:00";

			int pad_hours = 0;
			int pad_min = 0;
			int pad_sec = 0;
			int pad_ms = 0;

			// Parse any fractional portion
			int dot_index = format.LastIndexOf('.');
			if (dot_index != -1)
			{
				pad_ms = Math.Max(0, format.Length - dot_index - 1);
				format = format.Substring(0, dot_index);
				if (pad_ms == 1 || pad_ms == 2)
					time = TimeSpan.FromMilliseconds(Math.Round(time.TotalMilliseconds / Math.Pow(10, 3 - pad_ms)) * Math.Pow(10, 3 - pad_ms));
			}

			// Parse initial few values
			string[] parts = format.Split(new char[]{':'});
			// The number of colon-separated fields decides which units are forced. Minute and
			// second widths are capped at 2; the hour width is not.
			switch (parts.Length)
			{
				case 1:
					pad_hours = 0;
					pad_min = 0;
					pad_sec = Math.Min(2, parts[0].Length);
					break;
				case 2:
					pad_hours = 0;
					pad_min = Math.Min(2, parts[0].Length);
					pad_sec = Math.Min(2, parts[1].Length);
					break;
				case 3:
					pad_hours = parts[0].Length;
					pad_min = Math.Min(2, parts[1].Length);
					pad_sec = Math.Min(2, parts[2].Length);
					break;
			}

			// Build the fractional portion, which can have (ie 6/10ths should print as "6" not "06")
			string fraction = "";
			if (pad_ms > 0)
			{
				// The separator follows the current culture.
				fraction += System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
				switch (pad_ms)
				{
					case 1:
						fraction += Math.Round(time.Milliseconds / 100.0).ToString("0");
						break;
					case 2:
						fraction += Math.Round(time.Milliseconds / 10.0).ToString("00");
						break;
					case 3:
						fraction += time.Milliseconds.ToString("000");
						break;
				}
			}

			// Now build the value
			if (time.TotalHours >= 1 || pad_hours > 0)
				pad_min = 2;
			if (time.TotalMinutes >= 1 || pad_min > 0)
				pad_sec = 2;
			if (time.TotalSeconds >= 1 || pad_sec > 0)
				fraction = time.Seconds.ToString(new string('0', pad_sec)) + fraction;
			if (time.TotalMinutes >= 1 || pad_min > 0)
				fraction = time.Minutes.ToString(new string('0', pad_min)) + ":" + fraction;
			if (time.TotalHours >= 1 || pad_hours > 0)
				fraction = Math.Floor(time.TotalHours).ToString(new string('0', pad_hours)) + ":" + fraction;
			return fraction;
		}

		/// <summary>
		/// Converts a <see cref="TimeOfDay"/> to a string.
		/// </summary>
		/// <param name="timeOfDay">Time to convert.</param>
		/// <returns>String representation of the specified time.</returns>
		public static string ToString(TimeOfDay timeOfDay)
		{
			// The key is built from the enum name, for example
			// "Measurement_Time_TimeOfDay_Morning".
			return Properties.Resources.ResourceManager.GetString("Measurement_Time_TimeOfDay_" + timeOfDay);
		}

		/// <summary>
		/// Converts the specified string to a TimeSpan value
		/// </summary>
		/// <param name="text">Time in string format.</param>
		/// <param name="allowPositiveOnly">True to always return a positive value.</param>
		/// <returns>Time.</returns>
		public static TimeSpan ParseTimeSpan(string text, bool allowPositiveOnly)
		{
			// Whitespace-only text is zero time.
			if (text.Trim().Length == 0)
				return TimeSpan.Zero;

			// With allowPositiveOnly every '-' is removed. Otherwise a leading '-' in colon form
			// parses the rest as positive and negates it; without a colon the sign is left for
			// double.Parse.
			if (allowPositiveOnly)
				text = text.Replace("-", "");
			else if (text.Trim().StartsWith("-") && text.IndexOf(':') >= 0)
				return ParseTimeSpan(text.Trim().Substring(1), true).Negate();

			if (text.IndexOf(':') >= 0)
			{
				//Colon format
				try
				{
					// Two fields are minutes:seconds and three are hours:minutes:seconds. Seconds
					// may be fractional and empty fields count as 0, so "4:30.5" is 4 min 30.5 s
					// and ":30" is 30 s. Parse errors or more than three fields give zero.
					string[] strList = text.Split(':');
					if (strList.GetLength(0) == 1)
					{
						//Mins
						int mins_val = 0;
						if (strList[0].Length > 0)
							mins_val = int.Parse(strList[0]);
						return new TimeSpan(0, mins_val, 0);
					}
					else if (strList.GetLength(0) == 2)
					{
						//Min:Sec
						int mins_val = 0;
						int sec_val = 0;
                        int ms_val = 0;
                        if (strList[0].Length > 0)
							mins_val = int.Parse(strList[0]);
						if (strList[1].Length > 0)
						{
                            double seconds = double.Parse(strList[1]);
                            sec_val = (int)seconds;
                            ms_val = (int)Math.Round((seconds - sec_val) * 1000);
                        }
                        return new TimeSpan(0, 0, mins_val, sec_val, ms_val);
					}
					else if (strList.GetLength(0) == 3)
					{
						//Hrs:Min:Sec
						int hrs_val = 0;
						int mins_val = 0;
						int sec_val = 0;
                        int ms_val = 0;
						if (strList[0].Length > 0)
							hrs_val = int.Parse(strList[0]);
						if (strList[1].Length > 0)
							mins_val = int.Parse(strList[1]);
						if (strList[2].Length > 0)
						{
                            double seconds = double.Parse(strList[2]);
                            sec_val = (int)seconds;
                            ms_val = (int)Math.Round((seconds - sec_val) * 1000);
                        }
						return new TimeSpan(0, hrs_val, mins_val, sec_val, ms_val);
					}
				}
				catch {}
			}
			else
			{
				// The last digit ends the number and the rest is the unit. No unit or
				// "m"/"min"/"mins" means minutes, the "h" forms mean hours, and any other unit
				// leaves seconds. "45" is 45 min, "90s" is 90 s, "1.5h" is 90 min.
				int unit_index = text.LastIndexOfAny("0123456789".ToCharArray());
				if (unit_index == -1)
					return TimeSpan.Zero;
				long mult = TimeSpan.TicksPerMillisecond * 1000;
				if (unit_index == text.Length - 1)
				{
					//No unit specified, use minutes as default
					mult *= 60;
				}
				else
				{
					string unit = text.Substring(unit_index + 1).Trim(" .".ToCharArray()).ToLower();
					if (unit == "m" || unit == "min" || unit == "mins")
					{
						mult *= 60;
					}
					else if (unit == "h" || unit == "hr" || unit == "hour" || unit == "hs" || unit == "hrs" || unit == "hours")
					{
						mult *= 60*60;
					}
				}

				// Unlike the colon form, a malformed number here throws from double.Parse rather
				// than returning zero.
				return new TimeSpan((long)(double.Parse(text.Substring(0, unit_index + 1)) * mult));
			}

			return TimeSpan.Zero;
		}

		/// <summary>
		/// Converts the specified string to a TimeSpan value
		/// </summary>
		/// <param name="text">Time in string format.</param>
		/// <returns>Time.</returns>
		public static TimeSpan ParseTimeSpanMinutes(string text)
		{
			// Every '-' is stripped, so results are never negative. The colon form here is
			// hours:minutes, with no seconds field.
			text = text.Replace("-", "");

			if (text.IndexOf(':') >= 0)
			{
				//Colon format
				try
				{
					string[] strList = text.Split(':');
					if (strList.GetLength(0) == 1)
					{
						//Mins
						int mins_val = 0;
						if (strList[0].Length > 0)
							mins_val = int.Parse(strList[0]);
						return new TimeSpan(0, mins_val, 0);
					}
					else if (strList.GetLength(0) == 2)
					{
						//Hrs:Min
						int hrs_val = 0;
						int mins_val = 0;
						if (strList[0].Length > 0)
							hrs_val = int.Parse(strList[0]);
						if (strList[1].Length > 0)
							mins_val = int.Parse(strList[1]);
						return new TimeSpan(hrs_val, mins_val, 0);
					}
				}
				catch {}
			}
			else
			{
				int unit_index = text.LastIndexOfAny("0123456789".ToCharArray());
				if (unit_index == -1)
					return TimeSpan.Zero;
				long mult = TimeSpan.TicksPerMillisecond * 1000;
				if (unit_index == text.Length - 1)
				{
					//No unit specified, use minutes as default
					mult *= 60;
				}
				else
				{
					string unit = text.Substring(unit_index + 1).Trim(" .".ToCharArray()).ToLower();
					if (unit == "m" || unit == "min" || unit == "mins")
					{
						mult *= 60;
					}
					else if (unit == "h" || unit == "hr" || unit == "hour" || unit == "hs" || unit == "hrs" || unit == "hours")
					{
						mult *= 60*60;
					}
				}

				return new TimeSpan((long)(double.Parse(text.Substring(0, unit_index + 1)) * mult));
			}

			return TimeSpan.Zero;
		}

		/// <summary>
		/// Returns a display string for the specified units
		/// </summary>
		/// <param name="timeRange">Time value to get string for.</param>
		/// <returns>String representation of the specified time.</returns>
		public static string Label(TimeRange timeRange)
		{
			// Keys are built from the enum name, for example "Measurement_Time_Hour". LabelPlural
			// and LabelAbbr add "_Plural" and "_Abbr".
			return Properties.Resources.ResourceManager.GetString("Measurement_Time_" + timeRange);
		}

		/// <summary>
		/// Returns the plural label for the given type of units
		/// </summary>
		/// <param name="timeRange">Time value to get string for.</param>
		/// <returns>String representation of the specified time.</returns>
		public static string LabelPlural(TimeRange timeRange)
		{
			return Properties.Resources.ResourceManager.GetString("Measurement_Time_" + timeRange + "_Plural");
		}

		/// <summary>
		/// Returns the compact label for the given time unit.
		/// </summary>
		/// <param name="units">Time unit to get label of.</param>
		/// <returns>String representation of the specified time.</returns>
		public static string LabelAbbr(TimeRange units)
		{
			return Properties.Resources.ResourceManager.GetString("Measurement_Time_" + units + "_Abbr");
		}
	}
}
