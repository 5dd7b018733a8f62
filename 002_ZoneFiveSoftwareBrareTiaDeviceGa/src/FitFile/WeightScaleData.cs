/*
 * One weighing: its time, the weight in kilograms and the body fat percentage, both NaN until set.
 */
using System;

namespace ZoneFiveSoftware.BrareTia.Device.GarminAPI.FitFile
{
	public class WeightScaleData : IDataRecord
	{
		public DateTime Timestamp = DateTime.MinValue;
		public double WeightKilograms = double.NaN;
		public double BodyFatPercentage = double.NaN;
	}
}
