/*
 * Carries one lap's summary. Averages, maxima and speeds start as NaN, while totals such as
 * distance, calories and climb start at 0. An unset average therefore reads NaN, while an unset
 * total reads 0. The locations stay null and Intensity stays ACTIVE until assigned.
 */
using System;
using ZoneFiveSoftware.Common.Data.GPS;

namespace ZoneFiveSoftware.BrareTia.Device.GarminAPI.FitFile
{
	public class LapData : IDataRecord
	{
		public DateTime StartTime = DateTime.MinValue;
		public IGPSLocation StartLocation;
		public IGPSLocation EndLocation;
		public TimeSpan TotalElapsedTime = TimeSpan.Zero;
		public TimeSpan TotalTimerTime = TimeSpan.Zero;
		public double DistanceMeters = 0;
		public float Calories = 0;
		public double AvgSpeedMetersPerSecond = double.NaN;
		public double MaxSpeedMetersPerSecond = double.NaN;
		public float AvgPowerWatts = float.NaN;
		public float MaxPowerWatts = float.NaN;
		public double AscendMeters = 0;
		public double DescendMeters = 0;
		public float AvgHeartRateBpm = float.NaN;
		public float MaxHeartRateBpm = float.NaN;
		public float AvgCadenceRpm = float.NaN;
		public float MaxCadenceRpm = float.NaN;
		public FitFileData.LapIntensity Intensity = FitFileData.LapIntensity.ACTIVE;
		public FitFileData.SportType SportType;
	}
}
