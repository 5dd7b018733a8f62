/*
 * Serves three fixed English labels as string literals, the same for every UI culture, with no
 * resource lookup.
 */
namespace ZoneFiveSoftware.BrareTia.Device.GarminAPI
{
	static class ResourceLookup
	{
		public static string Label_Total_Training_Effect
		{
			get { return "Total Training Effect"; }
		}

		public static string Label_Recovery_HeartRate
		{
			get { return "Recovery Heart Rate"; }
		}

		public static string Label_Recovery_HeartRate_Decrease
		{
			get { return "Recovery Heart Rate Decrease"; }
		}
	}
}
