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
			GENERIC = 0,
			RUNNING = 1,
			CYCLING = 2,
			TRANSITION = 3,
			FITNESS_EQUIPMENT = 4,
			SWIMMING = 5,
			BASKETBALL = 6,
			SOCCER = 7,
			TENNIS = 8,
			AMERICAN_FOOTBALL = 9,
			TRAINING = 10,
			WALKING = 11,
			CROSS_COUNTRY_SKIING = 12,
			ALPINE_SKIING = 13,
			SNOWBOARDING = 14,
			ROWING = 15,
			MOUNTAINEERING = 16,
			HIKING = 17,
			MULTISPORT = 18,
			PADDLING = 19,
			ALL = 254
		};

		public enum Events : byte
		{
			TIMER = 0,
			WORKOUT = 3,
			WORKOUT_STEP = 4,
			POWER_DOWN = 5,
			POWER_UP = 6,
			OFF_COURSE = 7,
			SESSION = 8,
			LAP = 9,
			COURSE_POINT = 10,
			BATTERY = 11,
			VIRTUAL_PARTNER_PACE = 12,
			HR_HIGH_ALERT = 13,
			HR_LOW_ALERT = 14,
			SPEED_HIGH_ALERT = 15,
			SPEED_LOW_ALERT = 16,
			CAD_HIGH_ALERT = 17,
			CAD_LOW_ALERT = 18,
			POWER_HIGH_ALERT = 19,
			POWER_LOW_ALERT = 20,
			RECOVERY_HR = 21,
			BATTERY_LOW = 22,
			TIME_DURATION_ALERT = 23,
			DISTANCE_DURATION_ALERT = 24,
			CALORIE_DURATION_ALERT = 25,
			ACTIVITY = 26,
			FITNESS_EQUIPMENT = 27,
			LENGTH = 28
		};

		public enum EventTypes : byte
		{
			START = 0,
			STOP = 1,
			CONSECUTIVE_DEPRECIATED = 2,
			MARKER = 3,
			STOP_ALL = 4,
			BEGIN_DEPRECIATED = 5,
			END_DEPRECIATED = 6,
			END_ALL_DEPRECIATED = 7,
			STOP_DISABLE = 8,
			STOP_DISABLE_ALL = 9
		};

		public enum LapIntensity : byte
		{
			ACTIVE = 0,
			REST = 1,
			WARMUP = 2,
			COOLDOWN = 3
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
