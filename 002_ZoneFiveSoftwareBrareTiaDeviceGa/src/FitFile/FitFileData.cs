/*
 * Holds a parsed file: its header fields, and its decoded records in one list typed only as
 * IDataRecord. The nested enums are byte-backed and name the raw profile codes. A code with no
 * listed name still casts, as an unnamed value. The header's DataType array stays null until
 * assigned.
 */
using System;
using System.Collections.Generic;

namespace ZoneFiveSoftware.BrareTia.Device.GarminAPI.FitFile
{
	public class FitFileData
	{
		public struct Header
		{
			public byte HeaderLength;
			public byte ProtocolVersion;
			public byte MinorProfileVersion;
			public byte MajorProfileVersion;
			public uint DataSize;
			public char[] DataType;
		}

		public Header FileHeader;
		public IList<IDataRecord> Records = new List<IDataRecord>();

		// Values as defined in the FIT profile
		public enum SportType : byte
		{
			RUNNING = 1,
			CYCLING = 2,
			TRANSITION = 3,
			SWIMMING = 5
		};

		public enum Events : byte
		{
			TIMER = 0,
			RECOVERY_HR = 21
		};

		public enum EventTypes : byte
		{
			START = 0,
			STOP = 1,
			STOP_ALL = 4
		};

		public enum LapIntensity : byte
		{
			ACTIVE = 0,
			REST = 1
		};

		public enum StrokeTypes : byte
		{
			FREESTYLE = 0,
			BACKSTROKE = 1,
			BREASTSTROKE = 2,
			BUTTERFLY = 3,
			DRILLS = 4,
			MIXED = 5
		};
	}
}
