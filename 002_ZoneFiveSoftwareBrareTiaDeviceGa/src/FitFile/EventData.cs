/*
 * One event. Left unset, Data is null, and Event and EventType read TIMER and START, both code 0.
 */
using System;

namespace ZoneFiveSoftware.BrareTia.Device.GarminAPI.FitFile
{
	public class EventData : IDataRecord
	{
		public DateTime Timestamp = DateTime.MinValue;
		public uint? Data;
		public FitFileData.Events Event;
		public FitFileData.EventTypes EventType;
	}
}
