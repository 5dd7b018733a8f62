using System;

using ZoneFiveSoftware.Common.Data.Fitness;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin
{
	/// <summary>
	/// A class to store information on sync status of an activity
	/// </summary>
	class ActivitySyncInfo : ItemSyncInfo
	{
		public ActivitySyncInfo(IActivity activity)
			: base(activity)
		{
			Load();
		}
	}
}
