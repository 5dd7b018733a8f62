/*
 * Builds, once when a sync run starts, the lookups that run needs from the logbook: local
 * activities and equipment indexed by their positive remote ids, plus every activity's start time.
 * The run's sync dates are copied from the SyncInfo at that moment, so writes made later through
 * Synchronizer do not shift them mid-run. Deleted-item lists, the loaded version and the cancel
 * flag are read live from SyncInfo and Synchronizer. Each lookup or insertion locks its id map,
 * and the Add methods refuse to remap an id already tied to a different local object.
 */
using System;
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Data.Fitness;
using static ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service.RemoteService;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Sync
{
    /// <summary>
    /// What one sync run works on: the logbook, the login and the sync dates it started with,
    /// and the local activities and equipment by their remote ids.
    /// </summary>
    class WorkerContext
    {
        private ILogbook logbook;
        private SyncInfo syncInfo;
        /// <summary>
        /// Snapshots taken in the constructor; they do not follow later writes to the SyncInfo's
        /// dates.
        /// </summary>
        private DateTime? lastSyncDate;
        private DateTime? lastGearSyncDate;
        private DateTime? lastDiarySyncDate;
        private IDictionary<long, IActivity> activities = new Dictionary<long, IActivity>();
        /// <summary>
        /// Holds the start time of every activity present at construction, linked or not. It is
        /// neither locked nor extended by AddExistingActivity.
        /// </summary>
        private HashSet<DateTime> activityStartTimes = new HashSet<DateTime>();
        private IDictionary<long, IEquipmentItem> equipment = new Dictionary<long, IEquipmentItem>();

        public WorkerContext(ILogbook logbook, SyncInfo syncInfo)
        {
            this.logbook = logbook;
            this.syncInfo = syncInfo;
            lastSyncDate = syncInfo.LastSyncDate;
            lastGearSyncDate = syncInfo.LastGearSyncDate;
            lastDiarySyncDate = syncInfo.LastDiarySyncDate;

            foreach (IActivity activity in logbook.Activities)
            {
                ActivitySyncInfo info = new ActivitySyncInfo(activity);
                // Remote ids of 0 or less are not indexed. When two activities carry the same
                // remote id, the first in the logbook's order keeps it.
                if (info.RemoteId > 0 && !activities.ContainsKey(info.RemoteId))
                    activities.Add(info.RemoteId, activity);
                activityStartTimes.Add(activity.StartTime);
            }
            foreach (IEquipmentItem item in logbook.Equipment)
            {
                EquipmentSyncInfo info = new EquipmentSyncInfo(item);
                if (info.RemoteId > 0 && !equipment.ContainsKey(info.RemoteId))
                    equipment.Add(info.RemoteId, item);
            }
        }

        /// <summary>
        /// Passes through to Synchronizer, which resets it to -1 whenever it moves to another
        /// logbook.
        /// </summary>
        public int LoadedVersion
        {
            get { return Synchronizer.Instance.LoadedVersion; }
            set { Synchronizer.Instance.LoadedVersion = value; }
        }

        public ILogbook Logbook
        {
            get { return logbook; }
        }

        public LoginCookie LoginCookie
        {
            get { return syncInfo.LoginCookie; }
        }

        public DateTime? LastSyncDate
        {
            get { return lastSyncDate; }
        }

        public DateTime? LastGearSyncDate
        {
            get { return lastGearSyncDate; }
        }

        public DateTime? LastDiarySyncDate
        {
            get { return lastDiarySyncDate; }
        }

        public IActivity GetExistingActivity(long nid)
        {
            // Locked because the same map is written by AddExistingActivity.
            lock (activities)
            {
                IActivity activity;
                return activities.TryGetValue(nid, out activity) ? activity : null;
            }
        }

        public bool HasActivitySameStartTime(DateTime utcStart)
        {
            // Needs an exact DateTime match against the set built at construction; a start time
            // one tick off does not count.
            return activityStartTimes.Contains(utcStart);
        }

        /// <summary>
        /// Notes the activity as the local copy of nid; false if another activity already is.
        /// </summary>
        public bool AddExistingActivity(long nid, IActivity activity)
        {
            lock (activities)
            {
                IActivity existing;
                // For example, with 42 tied to activity A, adding (42, B) returns false and keeps
                // A, while adding (42, A) again returns true; an unknown id is simply added.
                if (activities.TryGetValue(nid, out existing) && existing != activity)
                    return false;
                activities[nid] = activity;
                return true;
            }
        }

        public IList<long> GetDeletedActivitiesList()
        {
            return syncInfo.GetDeletedActivitiesList();
        }

        public void RemoveDeletedActivity(long nid)
        {
            syncInfo.RemoveDeletedActivity(nid);
        }

        /// <summary>
        /// The local item of the remote id, else the one whose reference id is guid.
        /// </summary>
        public IEquipmentItem GetExistingEquipment(long id, string guid)
        {
            // Only the map lookup is locked; the reference-id scan below reads the logbook
            // directly.
            lock (equipment)
            {
                IEquipmentItem item;
                if (equipment.TryGetValue(id, out item))
                    return item;
            }
            // A null or empty guid skips the scan. A match found by guid is returned but not added
            // to the map.
            if (guid != null && guid.Length > 0)
            {
                foreach (IEquipmentItem item in logbook.Equipment)
                    if (item.ReferenceId == guid)
                        return item;
            }
            return null;
        }

        public bool AddExistingEquipment(long id, IEquipmentItem item)
        {
            lock (equipment)
            {
                IEquipmentItem existing;
                // Same rule as AddExistingActivity: an id already tied to a different item is
                // refused and the map stays as it was.
                if (equipment.TryGetValue(id, out existing) && existing != item)
                    return false;
                equipment[id] = item;
                return true;
            }
        }

        public IList<long> GetDeletedEquipmentList()
        {
            return syncInfo.GetDeletedEquipmentList();
        }

        public void RemoveDeletedEquipment(long id)
        {
            syncInfo.RemoveDeletedEquipment(id);
        }

        public bool Canceled
        {
            // Read live from the Synchronizer's flag, so a cancel pressed during the run is seen
            // at the next check.
            get { return Synchronizer.Instance.Canceled; }
        }
    }
}
