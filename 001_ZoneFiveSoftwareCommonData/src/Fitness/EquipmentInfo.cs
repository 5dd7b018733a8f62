using System;
using System.Text;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Data;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
	/// <summary>
	/// EquipmentItem objects wrapper with appropriate Activity calculations.
	/// You should use this object to access EquipemntItem details.
	/// </summary>
	public class EquipmentInfo
	{
		/// <summary>
		/// Expected life type.
		/// </summary>
		private enum ExpectedLifeType
		{
			/// <summary>
			/// no equipment item to track
			/// </summary>
			None,
			/// <summary>
			/// tracks by distance
			/// </summary>
			Distance,
			
			/// <summary>
			/// tracks by month
			/// </summary>
			Months,
			/// <summary>
			/// track by hours
			/// </summary>
			Hours,
		}

		private IEquipmentItem equipmentItem;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="equipmentItem">EquipmentItem object.</param>
		public EquipmentInfo(IEquipmentItem equipmentItem)
		{
			// Apart from ExpectedLife, every member reads equipmentItem without a null check, so
			// they need a non-null item.
			this.equipmentItem = equipmentItem;
		}

		/// <summary>
		/// Returns the expected life type
		/// </summary>
		private ExpectedLifeType ExpectedLife
		{
			get 
			{
				// A null item has nothing to track. Otherwise Months takes precedence over Hours,
				// and Distance is the fallback whenever both are NaN, whatever
				// ExpectedLifeKilometers holds.
				if (equipmentItem == null)
					return ExpectedLifeType.None;
				if (!float.IsNaN(equipmentItem.ExpectedLifeMonths))
					return ExpectedLifeType.Months;
				if (!float.IsNaN(equipmentItem.ExpectedLifeHours))
					return ExpectedLifeType.Hours;
				return ExpectedLifeType.Distance;
			}
		}

		/// <summary>
		/// Returns a value indicating the condition of the equipment's life remaining
		/// </summary>
		public LifeRemainingStatusType LifeRemainingStatus
		{
			get
			{
				// An item with no activities is always OK. This is checked before the life type,
				// so an unused Months item never shows as near expiry.
				if (equipmentItem.ActivitiesUsedWith.Count == 0)
					return LifeRemainingStatusType.OK;

				double usage = 0;
				double lifetime = 0;
				switch (ExpectedLife)
				{
					case ExpectedLifeType.Months:
						if (equipmentItem.ExpectedLifeMonths == 0)
							return LifeRemainingStatusType.OK;	//Leave so we don't blow divide by 0
						// FirstUsed is MinValue only when there are no activities, and that case
						// returned above. So age runs from the earliest activity start to now.
						if (FirstUsed != DateTime.MinValue)
						{
							TimeSpan age = DateTime.Now - FirstUsed;
							usage = age.TotalDays;
						}
						// A month is taken as 30.4 days; 12 months gives 364.8 days.
						lifetime = 30.4 * equipmentItem.ExpectedLifeMonths;
						break;
					case ExpectedLifeType.Hours:
						if (equipmentItem.ExpectedLifeHours == 0)
							return LifeRemainingStatusType.OK;	//Leave so we don't blow divide by 0
						usage = CurrentUseTime.TotalHours;
						lifetime = equipmentItem.ExpectedLifeHours;
						break;
					case ExpectedLifeType.Distance:
						if (equipmentItem.ExpectedLifeKilometers == 0)
							return LifeRemainingStatusType.OK;	//Leave so we don't blow divide by 0
						usage = CurrentUseKilometers;
						lifetime = equipmentItem.ExpectedLifeKilometers;
						break;
					case ExpectedLifeType.None:
						return LifeRemainingStatusType.OK;
				}

				// Expired is tested first because any usage at or above 105% also passes the 90%
				// test. For an 800 km life, 720 km is near expiration and 840 km is expired.
				if (usage >= lifetime * 1.05)
					return LifeRemainingStatusType.Expired;
				if (usage >= lifetime * 0.9)
					return LifeRemainingStatusType.ExpirationNear;
				return LifeRemainingStatusType.OK;
			}
		}

		/// <summary>
		/// Life remaining status type.
		/// </summary>
		public enum LifeRemainingStatusType
		{
			/// <summary>
			/// Life remaining is OK
			/// </summary>
			OK,
			/// <summary>
			/// Life remaining is near expiration
			/// </summary>
			ExpirationNear,
			/// <summary>
			/// Life remaining is past expiration
			/// </summary>
			Expired
		}

		/// <summary>
		/// Returns a string describing the total use of the equipment (age, hours or distance traveled).
		/// </summary>
		public string TotalUseText(Measurement.Length.Units distanceUnits)
		{
			if (ExpectedLife == ExpectedLifeType.Months)
			{
				DateTime start = FirstUsed;
				if (start != DateTime.MinValue)
				{
					string total = "";

					DateTime now = DateTime.Now;
					// A retired item's age stops at the start of its last activity instead of
					// running to now.
					if (!equipmentItem.InUse)
						now = LastUsed;

					TimeSpan age = now - FirstUsed;
					// Under 30 days reads "< 1 month" and 30 to 60 days reads "1 month". From 61
					// days the count is floor(days / 30.4), so 61 days gives 2 and 100 days gives
					// 3.
					if (age.TotalDays < 30)
						total = "< 1 " + Properties.Resources.Measurement_Time_Month;
					else if (age.TotalDays < 61)
						total = "1 " + Properties.Resources.Measurement_Time_Month;
					else
					{
						int months = (int)Math.Floor(age.TotalDays/30.4);
						total = months.ToString() + " " + Properties.Resources.Measurement_Time_Month_Plural;
					}

					TimeSpan time = this.CurrentUseTime;
					// Hours are rounded to whole hours, and under half an hour leaves only the age
					// text. EquipmentInfo_UseText receives the age as argument 0 and the hours as
					// argument 1.
					int hours = (int)Math.Round(time.TotalHours, 0);
					if (hours > 0)
					{
						string hoursStr = hours.ToString();
						if (hours == 1)
							hoursStr += " " + Properties.Resources.Measurement_Time_Hour;
						else
							hoursStr += " " + Properties.Resources.Measurement_Time_Hour_Plural;

						total = String.Format(Properties.Resources.EquipmentInfo_UseText, total, hoursStr);
					}

					return total;
				}
				// No activities means no first use, so there is no age to show.
				return "";
			}
			else if (ExpectedLife == ExpectedLifeType.Hours)
			{
				// Math.Round rounds half to even, so 2.5 hours shows as 2. The singular label is
				// used only when the rounded value is exactly 1.
				double hours = Math.Round(this.CurrentUseTime.TotalHours, 0);
				if (hours == 1)
					return hours.ToString() + " " + ZoneFiveSoftware.Common.Data.Measurement.Time.Label(ZoneFiveSoftware.Common.Data.Measurement.Time.TimeRange.Hour);
				else
					return hours.ToString() + " " + ZoneFiveSoftware.Common.Data.Measurement.Time.LabelPlural(ZoneFiveSoftware.Common.Data.Measurement.Time.TimeRange.Hour);
			}
			else
			{
				// The total is converted from kilometers to the caller's units and rounded to a
				// whole number before formatting.
				double dist = Math.Round(ZoneFiveSoftware.Common.Data.Measurement.Length.Convert(CurrentUseKilometers, Measurement.Length.Units.Kilometer, distanceUnits), 0);
				return ZoneFiveSoftware.Common.Data.Measurement.Length.ToString(dist, distanceUnits, "N0U");
			}
		}
		/// <summary>
		/// Get the amount of kilomters (since first use) added to this equipemnt.
		/// Composed of the sum of all the activities plus any extra provided by the user.
		/// </summary>
		public double CurrentUseKilometers
		{
			get
			{
				// ExtraKilometersUsed seeds the sum to count use not recorded as activities. Each
				// activity then adds its distance as computed by ActivityInfoCache.
				double dist = equipmentItem.ExtraKilometersUsed;
				foreach (IActivity activity in equipmentItem.ActivitiesUsedWith)
				{
					ActivityInfo match = ActivityInfoCache.Instance.GetInfo(activity);
					dist += match.DistanceMeters / 1000;
				}
				return dist;
			}
		}

		/// <summary>
		/// Get the time elapsed since the first use of the equipment
		/// </summary>
		public double CurrentUseDays
		{
			get
			{
				DateTime first = FirstUsed;
				if (first != DateTime.MinValue)
				{
					// Unlike TotalUseText, this always measures to now, even for an item no longer
					// in use.
					TimeSpan age = DateTime.Now - FirstUsed;
					return age.TotalDays;
				}
				return 0;
			}
		}

		/// <summary>
		/// Get the time amount of time used (since first use) on this equipemnt.
		/// Composed of the sum of all the activities.
		/// </summary>
		public TimeSpan CurrentUseTime
		{
			get
			{
				// Only activity time counts; ExtraKilometersUsed has no effect on time.
				TimeSpan time = TimeSpan.Zero;
				foreach (IActivity activity in equipmentItem.ActivitiesUsedWith)
				{
					ActivityInfo match = ActivityInfoCache.Instance.GetInfo(activity);
					time += match.Time;
				}
				return time;
			}
		}

		/// <summary>
		/// Returns the first time this equipment was used with an activity
		/// </summary>
		public DateTime FirstUsed
		{
			get
			{
				if (equipmentItem.ActivitiesUsedWith.Count == 0)
					return DateTime.MinValue;
				// Seeding from the first element lets the scan work on any list order. MinValue is
				// the "never used" marker that callers compare against.
				DateTime first = equipmentItem.ActivitiesUsedWith[0].StartTime;
				foreach (IActivity activity in equipmentItem.ActivitiesUsedWith)
				{
					if (activity.StartTime < first)
						first = activity.StartTime;
				}
				return first;
			}
		}

		/// <summary>
		/// Returns the most recent time this equipment was used with an activity (regardless of whether it is still being
		/// used or not).
		/// </summary>
		public DateTime LastUsed
		{
			get
			{
				if (equipmentItem.ActivitiesUsedWith.Count == 0)
					return DateTime.MinValue;
				// Last use is the latest start time, not the end of that activity.
				DateTime last = equipmentItem.ActivitiesUsedWith[0].StartTime;
				foreach (IActivity activity in equipmentItem.ActivitiesUsedWith)
				{
					if (activity.StartTime > last)
						last = activity.StartTime;
				}
				return last;
			}
		}

		/// <summary>
		/// Returns a value, in number of times per week, the specified equipment item was used in the last six
		/// months, ending on the date of the last use of the equipment item, or today if in use.
		/// A negative value indicates that no measurement was taken due to one of the following reasons:
		///		-3:  Equipment item is not in use
		///		-2:  Equipment item was never used
		///		-1:  Equipment item is new and has only been used once
		/// </summary>
		public double UsagePerWeek
		{
			get
			{
				return GetUsagePerWeek(DefaultUsageDateRange);
			}
		}
		
		/// <summary>
		/// Returns a value indicating how frequently this piece of equipment is used (based on number of times per week
		/// the equipment is used in the last 6 months, ending at the last use of equipment)
		/// </summary>
		public UsageFrequencyType UsageFrequency
		{
			get
			{
				return GetUsageFrequency(UsagePerWeek);
			}
		}

		/// <summary>
		/// Returns a string describing the frequency of use of the specified equipment item
		/// (based on number of times per week the equipment is used in the last 6 months,
		/// ending at the last use of equipment)
		/// </summary>
		public string UsageText
		{
			get
			{
				try
				{
					// The key is built from the enum member name, for example
					// "EquipmentInfo_UsageFrequencyType_OnceWeek", so renaming a member needs a
					// matching resource. A lookup that throws yields an empty string.
					return Properties.Resources.ResourceManager.GetString("EquipmentInfo_UsageFrequencyType_" + UsageFrequency);
				}
				catch
				{
					return "";
				}
			}
		}

		/// <summary>
		/// Returns an enumerated value indicating the frequency of use of an item, or a negative value
		/// indicating the frequency cannot be measured. See <see cref="UsagePerWeek"/> for more details.
		/// </summary>
		public enum UsageFrequencyType
		{
			/// <summary>
			/// Used every day in the last week
			/// </summary>
			EveryDay,
			/// <summary>
			/// Used between 3 and 4 times during the last week
			/// </summary>
			SeveralTimesWeek,
			/// <summary>
			/// Used once during the last week
			/// </summary>
			OnceWeek,
			/// <summary>
			/// Used at least once every two weeks during the last month
			/// </summary>
			EveryCoupleWeeks,
			/// <summary>
			/// Used at least once during the last month
			/// </summary>
			OnceMonth,
			/// <summary>
			/// Was not used at least once during the last month (but was used at some point in the past)
			/// </summary>
			HardlyEver,
			/// <summary>
			/// Equipment item exists but has only been used once historically
			/// </summary>
			Once,
			/// <summary>
			/// Equipment item not marked as in use
			/// </summary>
			NotInUse,
			/// <summary>
			/// Equipment item has no history of use
			/// </summary>
			Never
		}

		/// <summary>
		/// Calculates the number of days it will take before the equipment needs to be replaced,
		/// estimated based on the number of days between the first use and the expected life.
		/// </summary>
		public double LifeRemainingDays
		{
			get
			{
				if (ExpectedLife == ExpectedLifeType.Months)
				{
					// With no activities the elapsed days stay 0, so the full life remains. For 6
					// months (182.4 days) first used 100 days ago, 82 days remain. The result is
					// rounded and clamped at 0.
					double days = 0;
					DateTime first = FirstUsed;
					if (first != DateTime.MinValue)
					{
						days = (DateTime.Now - first).TotalDays;
					}
					double lifeInDays = 30.4 * equipmentItem.ExpectedLifeMonths;
					return Math.Max(0, Math.Round(lifeInDays - days));
				}
				else
					return 0;
			}
		}

		/// <summary>
		/// Estimates (using information about activities performed with the equipment) the number of hours left in the lifetime of the equipment item. 
		/// </summary>
		public double LifeRemainingHours
		{			
			get
			{
				if (ExpectedLife == ExpectedLifeType.Hours)
				{
					TimeSpan time = this.CurrentUseTime;
					double life = equipmentItem.ExpectedLifeHours;
					// The number of hours left is capped at a minimum of 0.
					return Math.Max(0, Math.Round(life - time.TotalHours)); 
				}
				else
					return 0;
			}
		}

		/// <summary>
		/// Estimates (using information about activities performed with the equipment) the length left in the lifetime of the equipment item. 
		/// </summary>
		public double LifeRemainingKilometers
		{
			get
			{
				if (ExpectedLife == ExpectedLifeType.Distance)
				{
					double dist = CurrentUseKilometers;
					double life = equipmentItem.ExpectedLifeKilometers;
						// The length left is capped at a minimum of 0.
					return Math.Max(0, Math.Round(life - dist));
				}
				else
					return 0;
			}
		}

		/// <summary>
		/// Returns a string listing the number of days, hours or kms contained in <see cref="LifeRemainingDays"/>, <see cref="LifeRemainingHours"/>,
		/// or <see cref="LifeRemainingKilometers"/> or an empty string if the item is not in use.
		/// </summary>
		/// <param name="distanceUnits">If applicable, then the distance will be converted to</param>
		public string LifeRemainingText(Measurement.Length.Units distanceUnits)
		{
			// Retired items get an empty string, not the "none" text.
			if (!equipmentItem.InUse)
				return "";

			if (ExpectedLife == ExpectedLifeType.Months)
			{
				double days = LifeRemainingDays;
				// Remaining days go through AgeText, so 82 days reads as 2 months, 21 days. Zero
				// days after clamping shows the "none" text.
				if (days > 0)
					return AgeText(days);
				else
					return Properties.Resources.EquipmentInfo_LifeRemainingText_None;
			}
			else if (ExpectedLife == ExpectedLifeType.Hours)
			{
				double hours = LifeRemainingHours;
				if (hours > 0)
					return hours.ToString() + " " + ZoneFiveSoftware.Common.Data.Measurement.Time.LabelPlural(ZoneFiveSoftware.Common.Data.Measurement.Time.TimeRange.Hour);
				else
					return Properties.Resources.EquipmentInfo_LifeRemainingText_None;
			}
			else
			{
				double kms = LifeRemainingKilometers;
				if (kms > 0)
					return Measurement.Length.ToString(Measurement.Length.Convert(kms, Measurement.Length.Units.Kilometer, distanceUnits), distanceUnits, "N0U");
				else
					return Properties.Resources.EquipmentInfo_LifeRemainingText_None;
			}
		}

		/// <summary>
		/// Returns an estimate of the date this equipment item will need to be replaced.
		/// The estimate is computed based on the expected life of the item, and the frequency that it's been used over the last 3 months.
		/// If the equipment is not in use, DateTime.MaxValue is returned. If the <see cref="ExpectedLife"/> is months, then the date
		/// is the expected life added to the FirstUsed date, or to the DatePurchased if the item has not been used yet. If the item's life is measured in
		/// Distance or Hours, a weekly volume of use is estimated over the last 3 months, and the expected date of replacement is estimated
		/// based on the equipment's remaining life. The estimate is capped at 10 years from today's date. If the item was not used
		/// in the last 3 months, DateTime.MaxValue is returned.
		/// If an accurate ExpectedLife period is captured for the equipment item, the predicted replacement date is a fairly accurate
		/// indication of when the equipment needs replacing.
		/// </summary>
		public DateTime ReplacementDate
		{
			get
			{
				// Check for 'retired' equipment. These items shouldn't have a replacement date;
				if (!equipmentItem.InUse)
					return DateTime.MaxValue;

				if (ExpectedLife == ExpectedLifeType.Months)
				{
					// AddMonths counts calendar months and the cast truncates a fractional life
					// (6.5 becomes 6). So this date can differ by days from the 30.4-day estimate
					// in LifeRemainingDays.
					DateTime first = FirstUsed;
					if (first != DateTime.MinValue)
						return first.AddMonths((int)equipmentItem.ExpectedLifeMonths);		

					// Use date purchased if it's not used yet.
					else if (equipmentItem.DatePurchased != DateTime.MinValue)
						return equipmentItem.DatePurchased.AddMonths((int)equipmentItem.ExpectedLifeMonths);		
				
				}
				else if (ExpectedLife == ExpectedLifeType.Hours)
				{
					double ltRemaining = LifeRemainingHours;
					// The rate covers the three months up to today. With no activity in that
					// window it is 0, and the result falls through to MaxValue.
					double averagePerWeek = GetUsageHoursPerWeek(new ValueRange<DateTime>(DateTime.Today.AddMonths(-3), DateTime.Today));

					// Cheking for enough activities in the last 3 months.
					if (averagePerWeek > 0)
					{
						// Weeks of life left times 7 gives days. For example, 30 h left at 5 h per
						// week gives 42 days. Anything past 3650 days is reported as ten years
						// from today, and 0 left gives today.
						double days = ltRemaining / averagePerWeek * 7;
						if (days > 10 * 365)
						{
							// If the expected life expectancy is extremely long, simply predict the next 10 years.
							return DateTime.Today.AddYears(10);
						}
						else
						{
							return DateTime.Today.AddDays(days);
						}
					}
				}
				else if (ExpectedLife == ExpectedLifeType.Distance)
				{
					double ltRemaining = LifeRemainingKilometers;
					double averagePerWeek = GetUsageKilometersPerWeek(new ValueRange<DateTime>(DateTime.Today.AddMonths(-3), DateTime.Today));

					// Cheking for enough activities in the last 3 months.
					if (averagePerWeek > 0)
					{
						// Same projection as the Hours branch, in kilometers: 300 km left at 50 km
						// per week gives 42 days.
						double days = ltRemaining / averagePerWeek * 7;
						if (days > 10 * 365)
						{
							// If the expected life expectancy is extremely long, simply predict the next 10 years.
							return DateTime.Today.AddYears(10);
						}
						else
						{
							return DateTime.Today.AddDays(days);
						}
					}
				}
				// Reached for a Months item with neither a use nor a purchase date, and when no
				// recent use gives a rate.
				return DateTime.MaxValue;
			}
		}

		/// <summary>
		/// Returns the number of days since the item when purchased (e.g. its 'age'), or -1
		/// if the date purchased isn't set.
		/// </summary>
		public double AgeDays
		{
			get
			{
				// -1 is the "unknown" marker that AgeText checks for. Days run from DatePurchased
				// to today's date, so a purchase time of day leaves a fraction.
				return equipmentItem.DatePurchased != DateTime.MinValue ? (DateTime.Today - equipmentItem.DatePurchased).TotalDays : -1;
			}
		}

		/// <summary>
		/// Returns a string of months/days or years/months
		/// </summary>
		public string Age
		{
			get
			{
				return AgeText(AgeDays);
			}
		}

		/// <summary>
		/// Returns a string describing the age in days, months or years
		/// </summary>
		/// <param name="ageDays">Age in days, or -1 if unknown.</param>
		/// <returns>Text describing the age.</returns>
		private string AgeText(double ageDays)
		{
			// Only exactly -1 means unknown. Other negative values go through the month/day branch
			// and produce empty text.
			if (ageDays == -1)
				return "";
			else if (ageDays > 365)
			{
				// Return years and months
				int years = (int)ageDays / 365;
				int months = (int)((ageDays - years * 365) / 30.41);
				string yearsText = "";
				if (years == 1)
					yearsText += Properties.Resources.Common_Label_Time_OneYear;
				else
					yearsText += String.Format(Properties.Resources.Common_Label_Time_NYears, years);
				if (months > 0)
				{
					yearsText += ", ";
					if (months == 1)
						yearsText += Properties.Resources.Common_Label_Time_OneMonth;
					else 
						yearsText += String.Format(Properties.Resources.Common_Label_Time_NMonths, months);
				}
				return yearsText;
			}
			else
			{
				// Exactly 365 days lands here as 12 months and 0 days. 45 days gives 1 month, 14
				// days, and under one day gives an empty string.
				int months = (int)(ageDays / 30.41);
				int days = (int)(ageDays - months * 30.41);
				string ageText = "";
				if (months > 0)
				{
					if (months == 1)
						ageText += Properties.Resources.Common_Label_Time_OneMonth;
					else
						ageText += String.Format(Properties.Resources.Common_Label_Time_NMonths, months);
				}
				if (days > 0)
				{
					if (ageText.Length > 0)
						ageText += ", ";
					ageText += String.Format(Properties.Resources.Common_Label_Time_NDays, days);
				}
				return ageText;
			}
		}

		/// <summary>
		/// Returns the string describing the usage over the life of the equipment
		/// </summary>
		public string ExpectedLifeText(Measurement.Length.Units distanceUnits)
		{
			string total = "";

			switch (ExpectedLife)
			{
				case ExpectedLifeType.Months:
					// "N0" shows the months rounded to a whole number, while the singular label
					// needs exactly 1.
					total = equipmentItem.ExpectedLifeMonths.ToString("N0") + " ";
					if (equipmentItem.ExpectedLifeMonths == 1)
						total += Properties.Resources.Measurement_Time_Month;
					else
						total += Properties.Resources.Measurement_Time_Month_Plural;
					break;

				case ExpectedLifeType.Distance:
					double dist = Math.Round(Measurement.Length.Convert(equipmentItem.ExpectedLifeKilometers, Measurement.Length.Units.Kilometer, distanceUnits), 0);
					total = dist.ToString("N0") + " " + Measurement.Length.LabelPlural(distanceUnits);
					break;

				case ExpectedLifeType.Hours:
					// Hours use default formatting, so a fractional life keeps its decimals,
					// unlike the months and distance texts.
					total = equipmentItem.ExpectedLifeHours.ToString() + " ";
					if (equipmentItem.ExpectedLifeHours == 1)
						total += Measurement.Time.Label(Measurement.Time.TimeRange.Hour);
					else
						total += Measurement.Time.LabelPlural(Measurement.Time.TimeRange.Hour);
					break;
			}

			// For None nothing is appended and the text is empty.
			return total;
		}

		/// <summary>
		/// Gets ranges used when calculating usage.
		/// </summary>
		private IValueRange<DateTime> DefaultUsageDateRange
		{
			get
			{
				// An item in use with activities gets a window ending at its last activity start.
				// A retired or never-used item gets one ending today. Either way the window is six
				// calendar months long.
				DateTime last = LastUsed;
				if (!equipmentItem.InUse || last == DateTime.MinValue)
					last = DateTime.Today.Date;

				return new ValueRange<DateTime>(last.AddMonths(-6), last);
			}
		}

		/// <summary>
		/// Returns a value, in number of times per week, the specified equipment item was used in
		/// in the specified date range, or:
		///	0:  If the equipment was not used in the date range.
		/// A negative value indicates that no measurement was taken due to one of the following reasons:
		///		-3:  Equipment item is not in use
		///		-2:  Equipment item was never used
		///		-1:  Equipment item is new and has only been used once
		/// </summary>
		private double GetUsagePerWeek(IValueRange<DateTime> dates)
		{
			// Because of this order, a retired item reports -3 even if never used. A single
			// activity reports -1 whether or not it falls in the window.
			if (!equipmentItem.InUse)
				return -3;
			if (equipmentItem.ActivitiesUsedWith.Count == 0)
				return -2;
			if (equipmentItem.ActivitiesUsedWith.Count == 1)
				return -1;
			int total = 0;
			// Starting at the window end means that no activity in range gives 0 days, hence 1
			// week and a result of 0.
			DateTime first = dates.Upper.Date;
			foreach (IActivity activity in equipmentItem.ActivitiesUsedWith)
			{
				ActivityInfo match = ActivityInfoCache.Instance.GetInfo(activity);
				if (activity.StartTime >= dates.Lower && activity.StartTime <= dates.Upper)
				{
					total++;
					if (activity.StartTime.Date < first)
						first = activity.StartTime.Date;
				}
			}

			// The rate runs from the first in-range activity, not the window start, so a recently
			// started item is not diluted. 10 activities with the earliest 35 days before the end
			// give 10 / 5 = 2 per week.
			TimeSpan days = dates.Upper.Date - first;
			double weeks = Math.Max(days.TotalDays/7.0, 1);			// Minimum of 1 week (to avoid divide by 0 or small fractions)
			return total / weeks;
		}

		/// <summary>
		/// Returns a value indicating how frequently this piece of equipment is used (based on number of times per week
		/// the equipment is used in the last 6 months, ending at the last use of equipment)
		/// </summary>
		private UsageFrequencyType GetUsageFrequency(double usagePerWeek)
		{
			// The sentinels are returned as exact integers, so equality is reliable. In the bands,
			// 0.5 per week is EveryCoupleWeeks, 1.8 is still OnceWeek, and 4.8 or more is
			// EveryDay.
			if (usagePerWeek == -3)
				return UsageFrequencyType.NotInUse;
			if (usagePerWeek == -2)
				return UsageFrequencyType.Never;
			if (usagePerWeek == -1)
				return UsageFrequencyType.Once;
			if (usagePerWeek < 0.15)
				return UsageFrequencyType.HardlyEver;
			if (usagePerWeek < 0.4)
				return UsageFrequencyType.OnceMonth;
			if (usagePerWeek < 0.8)
				return UsageFrequencyType.EveryCoupleWeeks;
			if (usagePerWeek <= 1.8)
				return UsageFrequencyType.OnceWeek;
			if (usagePerWeek < 4.8)
				return UsageFrequencyType.SeveralTimesWeek;

			return UsageFrequencyType.EveryDay;
		}

		/// <summary>
		/// Returns the average kms per week used with this equipemnt over the given date range
		/// </summary>
		private double GetUsageKilometersPerWeek(IValueRange<DateTime> dates)
		{
			// A retired item, or one with no activity in range, gives 0, which ReplacementDate
			// treats as no usable rate.
			if (!equipmentItem.InUse)
				return 0;
			double totalKms = 0;
			DateTime first = dates.Upper.Date;
			foreach (IActivity activity in equipmentItem.ActivitiesUsedWith)
			{
				if (activity.StartTime >= dates.Lower && activity.StartTime <= dates.Upper)
				{
					ActivityInfo match = ActivityInfoCache.Instance.GetInfo(activity);
					totalKms += match.DistanceMeters / 1000;
					if (activity.StartTime.Date < first)
						first = activity.StartTime.Date;
				}
			}

			TimeSpan days = dates.Upper.Date - first;
			double weeks = Math.Max(days.TotalDays/7.0, 1);			// Minimum of 1 week (to avoid divide by 0 or small fractions)
			return totalKms / weeks;
		}

		/// <summary>
		/// Returns the average hours per week used with this equipemnt over the given date range
		/// </summary>
		private double GetUsageHoursPerWeek(IValueRange<DateTime> dates)
		{
			// Same window and one-week minimum as GetUsageKilometersPerWeek, summing activity
			// hours instead.
			if (!equipmentItem.InUse)
				return 0;
			double hours = 0;
			DateTime first = dates.Upper.Date;
			foreach (IActivity activity in equipmentItem.ActivitiesUsedWith)
			{
				if (activity.StartTime >= dates.Lower && activity.StartTime <= dates.Upper)
				{
					ActivityInfo match = ActivityInfoCache.Instance.GetInfo(activity);
					hours += match.Time.TotalHours;
					if (activity.StartTime.Date < first)
						first = activity.StartTime.Date;
				}
			}

			TimeSpan days = dates.Upper.Date - first;
			double weeks = Math.Max(days.TotalDays/7.0, 1);			// Minimum of 1 week (to avoid divide by 0 or small fractions)
			return hours / weeks;
		}
	}
}
