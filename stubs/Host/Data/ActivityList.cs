// Stand-in of the host program's in-memory logbook: only what the plug-ins and the host window use.
using System;
using ZoneFiveSoftware.Common.Data;
using ZoneFiveSoftware.Common.Data.Fitness;

namespace BrareTia.Data
{
    /// <summary>
    /// The logbook's activities; a new one starts in the root category.
    /// </summary>
    public class ActivityList : ObservableCollection<IActivity>, ILogbookActivities
    {
        public ActivityList(IActivityCategory defaultCategory)
        {
            this.defaultCategory = defaultCategory;
        }

        public IActivity Add(DateTime utcStart)
        {
            Activity activity = new Activity(utcStart, defaultCategory);
            Add(activity);
            return activity;
        }

        private IActivityCategory defaultCategory;
    }
}
