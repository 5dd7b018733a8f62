/*
 * Describes one pool length: timing, stroke count and stroke type. Left unset, StrokeType reads
 * FREESTYLE (code 0) and IsActive reads false.
 */
using System;

namespace ZoneFiveSoftware.BrareTia.Device.GarminAPI.FitFile
{
	public class PoolLengthData : IDataRecord
	{
		public DateTime Timestamp = DateTime.MinValue;
		public DateTime StartTime = DateTime.MinValue;
		public TimeSpan TotalElapsedTime = TimeSpan.Zero;
		public TimeSpan TotalTimerTime = TimeSpan.Zero;
		public int NumStrokes;
		public FitFileData.StrokeTypes StrokeType;
		public bool IsActive;
	}
}
