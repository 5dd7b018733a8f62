/*
 * Holds one sampled data point. Every measurement starts as NaN, so a field never assigned reads
 * NaN rather than a plausible zero. Location stays null and Timestamp stays DateTime.MinValue
 * until set.
 */
using System;
using ZoneFiveSoftware.Common.Data.GPS;

namespace ZoneFiveSoftware.BrareTia.Device.GarminAPI.FitFile
{
	public class RecordData : IDataRecord
	{
		public DateTime Timestamp = DateTime.MinValue;
		public IGPSLocation Location;
		public double DistanceMeters = double.NaN;
		public double AltitudeMeters = double.NaN;
		public double SpeedMetersPerSecond = double.NaN;
		public float HeartRateBpm = float.NaN;
		public float PowerWatts = float.NaN;
		public float CadenceRpm = float.NaN;
		public float TemperatureCelsuis = float.NaN;
		public float VerticalOscillationMillimeters = float.NaN;
		public float GroundContactTimeMilliseconds = float.NaN;
		public float LeftPowerPercent = float.NaN;
		public float TotalHemoglobinConcentration = float.NaN;
		public float SaturatedHemoglobinPercent = float.NaN;
	}
}
