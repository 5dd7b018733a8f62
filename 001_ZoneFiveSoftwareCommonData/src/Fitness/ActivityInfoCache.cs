using System;
using System.Collections.Generic;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    /// <summary>
    /// Keeps one ActivityInfo per activity so its calculations are done only once.  The application sets
    /// the Options its users chose; ClearInfo must be called when an activity changes.
    /// </summary>
    public class ActivityInfoCache
    {
        private static ActivityInfoCache instance = new ActivityInfoCache();

        private IActivityInfoOptions options;
        private IDictionary<IActivity, ActivityInfo> infos = new Dictionary<IActivity, ActivityInfo>();

        private ActivityInfoCache()
        {
        }

        public static ActivityInfoCache Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The options the ActivityInfo calculations use.  Setting them clears the cache.
        /// </summary>
        public IActivityInfoOptions Options
        {
            set
            {
                lock (this)
                {
                    options = value;
                    infos.Clear();
                }
            }
        }

        public ActivityInfo GetInfo(IActivity activity)
        {
            lock (this)
            {
                ActivityInfo info;
                if (!infos.TryGetValue(activity, out info))
                {
                    info = new ActivityInfo(activity, options);
                    infos.Add(activity, info);
                }
                return info;
            }
        }

        /// <summary>
        /// Forget the calculations of an activity (after it changed).
        /// </summary>
        public void ClearInfo(IActivity activity)
        {
            lock (this)
            {
                infos.Remove(activity);
            }
        }
    }
}
