/*
 * Serves as a base for sync operations, holding one WorkerContext and exposing its state to
 * subclasses. Every property and method forwards straight to the context with no logic of its own,
 * so the sync dates, login cookie, logbook and activity and equipment lookups all live in the
 * context.
 */
using System;
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Data.Fitness;
using static ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service.RemoteService;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Sync
{
    class SyncOperation
    {
        /// <summary>
        /// Set once in the constructor. All members read or write this single context, so
        /// operations built on the same context share its state.
        /// </summary>
        WorkerContext context;

        public SyncOperation(WorkerContext context)
        {
            this.context = context;
        }

        protected int LoadedVersion
        {
            get { return context.LoadedVersion; }
            // Writes straight into the shared context, so the new value is seen by every other
            // holder of that context.
            set { context.LoadedVersion = value; }
        }

        protected ILogbook Logbook
        {
            get { return context.Logbook; }
        }

        protected LoginCookie LoginCookie
        {
            get { return context.LoginCookie; }
        }

        protected DateTime? LastSyncDate
        {
            get { return context.LastSyncDate; }
        }
        protected DateTime? LastGearSyncDate
        {
            get { return context.LastGearSyncDate; }
        }
        protected DateTime? LastDiarySyncDate
        {
            get { return context.LastDiarySyncDate; }
        }

        protected IActivity GetExistingActivity(long nid)
        {
            return context.GetExistingActivity(nid);
        }

        protected bool HasActivitySameStartTime(DateTime startTime)
        {
            return context.HasActivitySameStartTime(startTime);
        }

        protected bool AddExistingActivity(long nid, IActivity activity)
        {
            return context.AddExistingActivity(nid, activity);
        }

        protected IList<long> GetDeletedActivitiesList()
        {
            return context.GetDeletedActivitiesList();
        }

        public void RemoveDeletedActivity(long nid)
        {
            context.RemoveDeletedActivity(nid);
        }

        /// <summary>
        /// Passes both the numeric id and the guid on unchanged. How they are matched is left to
        /// the context.
        /// </summary>
        protected IEquipmentItem GetExistingEquipment(long id,string guid)
        {
            return context.GetExistingEquipment(id,guid);
        }

        protected bool AddExistingEquipment(long id, IEquipmentItem item)
        {
            return context.AddExistingEquipment(id, item);
        }

        protected IList<long> GetDeletedEquipmentList()
        {
            return context.GetDeletedEquipmentList();
        }

        public void RemoveDeletedEquipment(long id)
        {
            context.RemoveDeletedEquipment(id);
        }

        /// <summary>
        /// Read from the context on every access and never cached, so a long loop can notice a
        /// cancel made after it began.
        /// </summary>
        public bool Canceled
        {
            get { return context.Canceled; }
        }
    }
}
