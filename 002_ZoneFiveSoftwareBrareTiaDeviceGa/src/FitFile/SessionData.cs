/*
 * Carries one session's summary, with NaN for unset averages and 0 for unset totals, as a lap
 * does. It adds FirstLapIndex and NumLaps, TrainingEffect, and the pool length with its units.
 */
using System;
using ZoneFiveSoftware.Common.Data.GPS;
using ZoneFiveSoftware.Common.Data.Measurement;

namespace ZoneFiveSoftware.BrareTia.Device.GarminAPI.FitFile
{
	public class SessionData : IDataRecord
	{
		public DateTime StartTime = DateTime.MinValue;
		public IGPSLocation StartLocation;
		public TimeSpan TotalElapsedTime = TimeSpan.Zero;
		public TimeSpan TotalTimerTime = TimeSpan.Zero;
		public double DistanceMeters = 0;
		public ushort FirstLapIndex;
		public ushort NumLaps;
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
		public FitFileData.SportType SportType;
		public float TrainingEffect = float.NaN;
		// Pool length in 1/100 of the pool length units
		public ushort PoolLength;
		/// <summary>
		/// Example: PoolLength 2500 with Meter means 25 m, and 2500 with Yard means 25 yd. The
		/// ushort caps the length at 655.35 units.
		/// </summary>
		public Length.Units PoolLengthUnits = Length.Units.Meter;
	}
}
