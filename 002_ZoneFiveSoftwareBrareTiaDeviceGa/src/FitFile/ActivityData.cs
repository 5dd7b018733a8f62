/*
 * Summarizes an activity. Times start at MinValue or zero, and NumSessions starts at 0.
 */
using System;

namespace ZoneFiveSoftware.BrareTia.Device.GarminAPI.FitFile
{
	public class ActivityData : IDataRecord
	{
		public DateTime Timestamp = DateTime.MinValue;
		public DateTime LocalTimestamp = DateTime.MinValue;
		public TimeSpan TotalTimerTime = TimeSpan.Zero;
		public ushort NumSessions;
	}
}
