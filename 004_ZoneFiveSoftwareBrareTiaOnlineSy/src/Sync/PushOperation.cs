/*
 * Pushes local logbook changes to the remote service in four stages: activities, equipment,
 * athlete metric history and diary text. Each stage compares the logbook with stored sync info or
 * a cache to build its work lists, then calls the service once per item while updating
 * Synchronizer.Instance.TaskText and SyncProgress. A failed call is caught, copied to
 * Synchronizer.Instance.ErrorText and logged, and the remaining items still run. The Canceled flag
 * is checked between stages and after each item, so a cancel leaves unprocessed items unchanged
 * and they are picked up on the next push.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ZoneFiveSoftware.Common.Data;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Sync
{
    /// Pushes data to the Web Site.
    ///
    class PushOperation : SyncOperation, ISyncOperation
    {
        /// <summary>
        /// Adds no state of its own; everything it uses comes from the base operation built on the
        /// given context.
        /// </summary>
        public PushOperation(WorkerContext context)
            : base(context)
        {
        }

        /// <summary>
        /// Runs the four stages in a fixed order and stops at the first cancel it sees.
        /// LoadedVersion is raised only when every stage finished and ErrorText is empty, so the
        /// forced re-push in SyncActivities runs again on each push until one succeeds.
        /// </summary>
        public virtual void Do()
        {
            ILogbook logbook = Logbook;
            // A missing or read-only logbook skips everything, including the LoadedVersion update.
            if (logbook == null || logbook.ReadOnly)
                return;

            SyncActivities(logbook);
            if (Canceled) return;
            SyncEquipment(logbook);
            if (Canceled) return;
            SyncAthleteHistory(logbook);
            if (Canceled) return;
            SyncAthleteDiary(logbook);

            // the one-time push of older activities is done once a push has gone through whole
            if (!Canceled && Synchronizer.Instance.ErrorText.Length == 0)
                LoadedVersion = SyncInfo.CURRENT_VERSION;
        }

        /// Uploads all new activities and earlier activities that haven't been uploaded yet.
        ///
        /// If the activities already have been uploaded once they won't be again unless their
        /// modification time is different from when they were uploaded.
        ///
        private void SyncActivities(ILogbook logbook)
        {
            //Handle the special circumstance where we're updating from earlier verions and may have
            //activities that need to be forced to push without the interactions updating the local last change time.
            System.Collections.Generic.IDictionary<long, IActivity> pullActivities = new System.Collections.Generic.Dictionary<long, IActivity>();
            // For LoadedVersion below 2, uploaded activities with pool lengths in any lap or an
            // Intensity above 0 are forced into the update list. is_swimming starts false, so it
            // reduces to found_virtual OR Intensity > 0. Activities without a positive RemoteId
            // are never forced, and the first activity seen for a given RemoteId is the one kept.
            if (LoadedVersion < 2)
            {
                //This indicates an interim period where we would update sessions which had virtual speed data or intensity information.
                foreach (IActivity historyActivity in logbook.Activities)
                {
                    ActivitySyncInfo syncInfo = new ActivitySyncInfo(historyActivity);
                    bool is_swimming = false;
                    bool found_virtual = false;
                    foreach (ILapInfo lap in historyActivity.Laps)
                        if (lap.PoolLengths.Count > 0)
                        {
                            found_virtual = true;
                            break;
                        }
                    is_swimming = is_swimming || found_virtual;
                    is_swimming = is_swimming || historyActivity.Intensity > 0;
                    if (is_swimming && syncInfo.RemoteId > 0L && !pullActivities.ContainsKey(syncInfo.RemoteId))
                        pullActivities.Add(syncInfo.RemoteId, historyActivity);
                }
            }
            else if (LoadedVersion < 3)
            {
                //This period we update for activities which had intensity information.
                foreach (IActivity historyActivity in logbook.Activities)
                {
                    // For LoadedVersion 2 only, the forced set narrows to uploaded activities
                    // whose Intensity is above 0. From version 3 on, pullActivities stays empty
                    // and nothing is forced.
                    ActivitySyncInfo syncInfo = new ActivitySyncInfo(historyActivity);
                    bool is_bike_run_with_data = false;
                    is_bike_run_with_data = is_bike_run_with_data || historyActivity.Intensity > 0;
                    if (is_bike_run_with_data && syncInfo.RemoteId > 0L && !pullActivities.ContainsKey(syncInfo.RemoteId))
                        pullActivities.Add(syncInfo.RemoteId, historyActivity);
                }
            }

            // Sorts activities into work buckets by the sign of RemoteId: 0 means never uploaded,
            // positive is a server id, negative marks an activity waiting to be adopted.
            IList<IActivity> createActivities = new List<IActivity>();
            IList<IActivity> updateActivities = new List<IActivity>();
            IDictionary<long, IActivity> prevActivities = new Dictionary<long, IActivity>();
            IList<IActivity> adoptActivities = new List<IActivity>();

            foreach (IActivity historyActivity in logbook.Activities)
            {
                ActivitySyncInfo syncInfo = new ActivitySyncInfo(historyActivity);
                // Only activities that pass ShouldSyncToServer are created. Activities that do not
                // qualify keep RemoteId 0 and are looked at again on every push.
                if (syncInfo.RemoteId == 0L)
                {
                    if (ShouldSyncToServer(historyActivity))
                        createActivities.Add(historyActivity);
                }
                else if (syncInfo.RemoteId > 0L)
                {
                    // Maps each positive server id to the first local activity holding it. The
                    // delete loop and the adoption check both use this map to tell whether an id
                    // is still in use locally.
                    if (!prevActivities.ContainsKey(syncInfo.RemoteId))
                        prevActivities.Add(syncInfo.RemoteId, historyActivity);

                    // An upload is needed when the activity is forced, has never recorded a sync
                    // date, or was modified after its last sync. An activity modified on the 10th
                    // and synced on the 9th is updated; one synced after its last change is
                    // skipped.
                    bool recalculate = pullActivities.ContainsKey(syncInfo.RemoteId);
                    DateTime modified = historyActivity.Metadata.Modified;
                    if (!syncInfo.SyncDate.HasValue || modified > syncInfo.SyncDate.Value)
                        recalculate = true;

                    if (recalculate)
                        updateActivities.Add(historyActivity);
                }
                else if (syncInfo.RemoteId < 0L)
                {
                    // These activities are not updated directly; the loop below decides whether
                    // they are created again.
                    adoptActivities.Add(historyActivity);
                }
            }

            foreach (IActivity adopt in adoptActivities)
            {
                ActivitySyncInfo syncInfo = new ActivitySyncInfo(adopt);
                // An adopt candidate stored as -42 is created fresh only when no local activity
                // holds positive id 42. If one does, the candidate is left as it is.
                if (!prevActivities.ContainsKey(-syncInfo.RemoteId))
                    createActivities.Add(adopt);
            }

            // For each id in this list, the server copy is deleted only if no local activity still
            // holds that id. Otherwise the id is just dropped from the list with
            // RemoveDeletedActivity.
            IList<long> deleteActivities = GetDeletedActivitiesList();
            // count is a float so step / count gives a fraction. With 2 deletes, 3 creates and 5
            // updates, count is 10 and progress reads 0.1 after the first delete. When count is 0
            // no loop runs, so there is no division.
            float count = createActivities.Count + updateActivities.Count + deleteActivities.Count;
            float step = 0;
            foreach (long deleteActivity in deleteActivities)
            {
                if (!prevActivities.ContainsKey(deleteActivity))
                    DeleteFitnessActivity(deleteActivity, count, step);
                else
                    RemoveDeletedActivity(deleteActivity);

                // step carries on across the delete, create and update loops, so progress climbs
                // once from 0 to 1 for the whole activity stage.
                step++;
                Synchronizer.Instance.SyncProgress = step / count; //fraction of progress for progress bar
                // Stopping here leaves the remaining activities' sync info unchanged, so they are
                // chosen again next time.
                if (Canceled) return;
            }
            foreach (IActivity newActivity in createActivities)
            {
                CreateFitnessActivity(newActivity, count, step);
                step++;
                Synchronizer.Instance.SyncProgress = step / count;
                if (Canceled) return;
            }
            foreach (IActivity existingActivity in updateActivities)
            {
                UpdateFitnessActivity(existingActivity, count, step);
                step++;
                Synchronizer.Instance.SyncProgress = step / count;
                if (Canceled) return;
            }
        }

        ///
        /// Creates a new Fitness Activity with the values from the activity and updates its sync info.
        ///
        private void CreateFitnessActivity(IActivity activity, float count, float step)
        {
            // The shown start time is StartTime plus the activity's TimeZoneUtcOffset. For
            // example, 12:00 with an offset of +2 hours is shown as 14:00. It is only used in the
            // trace line and the progress text.
            DateTime utcStart = activity.StartTime;
            DateTime localStart = utcStart.AddMinutes(activity.TimeZoneUtcOffset.TotalMinutes);
            string start = localStart.ToShortDateString() + " " + localStart.ToShortTimeString();
            Trace.WriteLine("SERVER> create activity " + start);

            // step + 1 makes the position shown 1-based, for example "3 of 10" while step is 2.
            Synchronizer.Instance.TaskText = string.Format(ResourceLookup.UI_Text_AddingNewActivityProgress, start, step + 1, count);
            try
            {
                RemoteService.CreateResult response =
                    ActivityService.CreateFitnessActivity(LoginCookie, activity);

                // The sync date is stored in UTC so the next push can compare it with the
                // activity's modified time.
                DateTime now = DateTime.Now.ToUniversalTime();
                ActivitySyncInfo syncInfo = new ActivitySyncInfo(activity);
                syncInfo.RemoteId = response.Id;
                syncInfo.SyncDate = now;
                // A zero id can't be told apart from "never uploaded", so it counts as a failure.
                // Throwing before Save means nothing is stored, and the activity is created again
                // on a later push.
                if (syncInfo.RemoteId == 0L)
                {
                    throw new Exception(ResourceLookup.UI_Text_ProblemAddingActivity);
                }
                // When AddExistingActivity returns false, the stored id is negated. The next push
                // then puts the activity in adoptActivities and creates it again if no other local
                // activity holds the positive id.
                if (!AddExistingActivity(syncInfo.RemoteId, activity))
                {
                    //The technical way to indicate AddExistingActivity was called
                    //and the existing activity needs to be adopted since we deleted it already.
                    syncInfo.RemoteId = -syncInfo.RemoteId;
                }
                // Save runs only on the success path, so the new id and sync date are kept only if
                // every earlier step succeeded.
                syncInfo.Save();
            }
            catch (Exception e)
            {
                // Only the most recent error message is kept. Any error here also stops Do from
                // raising LoadedVersion, while the loop in SyncActivities goes on with the next
                // activity.
                Synchronizer.Instance.ErrorText = e.Message;
                Trace.WriteLine(e.ToString());
                Logger.GetLogger(this.GetType()).Error(e);
            }
        }

        ///
        /// Updates the existing Fitness Activity on the server with the passed in Activity
        /// and updates its sync info.
        ///
        private void UpdateFitnessActivity(IActivity activity, float count, float step)
        {
            DateTime utcStart = activity.StartTime;
            DateTime localStart = utcStart.AddMinutes(activity.TimeZoneUtcOffset.TotalMinutes);
            string start = localStart.ToShortDateString() + " " + localStart.ToShortTimeString();
            Synchronizer.Instance.TaskText = string.Format(ResourceLookup.UI_Text_UpdatingExistingActivityProgress, start, step + 1, count);
            try
            {
                ActivitySyncInfo syncInfo = new ActivitySyncInfo(activity);
                // An activity that no longer qualifies, because its category left the synced tree
                // or became private, is removed from the server instead of updated. RemoteId is
                // reset to 0 so the activity can be created again if it qualifies later.
                if (ShouldSyncToServer(activity))
                {
                    Trace.WriteLine("SERVER> update workout " + activity.ReferenceId + " (" +
                                    activity.StartTime.ToShortDateString() + " - " +
                                    activity.StartTime.ToShortTimeString() + ")");
                    // Activities reach this method only with a positive RemoteId, so the guard
                    // just protects against a zero id.
                    if (syncInfo.RemoteId != 0L)
                    {
                        ActivityService.UpdateFitnessActivity(LoginCookie, syncInfo.RemoteId, activity);
                    }
                    // SyncDate is set only after the service call returns; an exception skips it
                    // and Save, so the update is retried on the next push.
                    syncInfo.SyncDate = DateTime.Now.ToUniversalTime();
                }
                else
                {
                    Trace.WriteLine("SERVER> delete workout " + activity.ReferenceId + " (" +
                                    activity.StartTime.ToShortDateString() + " - " +
                                    activity.StartTime.ToShortTimeString() + ")");
                    if (syncInfo.RemoteId != 0L)
                    {
                        ActivityService.DeleteFitnessActivity(LoginCookie, syncInfo.RemoteId);
                    }
                    // Clearing the id after the delete means the next push treats the activity as
                    // never uploaded and checks ShouldSyncToServer again.
                    syncInfo.RemoteId = 0L;
                    syncInfo.SyncDate = DateTime.Now.ToUniversalTime();
                }
                syncInfo.Save();
            }
            catch (Exception e)
            {
                Synchronizer.Instance.ErrorText = e.Message;
                Trace.WriteLine(e.ToString());
                Logger.GetLogger(this.GetType()).Error(e);
            }
        }

        /// <summary>
        /// Deletes the server copy of the given id and then removes it from the deleted-id list. If
        /// the service throws, RemoveDeletedActivity is not reached, so the id stays in the list.
        /// </summary>
        private void DeleteFitnessActivity(long nid, float count, float step)
        {
            Synchronizer.Instance.TaskText = string.Format(ResourceLookup.UI_Text_DeleteExistingActivityProgress, step + 1, count);
            try
            {
                Trace.WriteLine("SERVER> delete workout " + nid);
                ActivityService.DeleteFitnessActivity(LoginCookie, nid);
                RemoveDeletedActivity(nid);
            }
            catch (Exception e)
            {
                Synchronizer.Instance.ErrorText = e.Message;
                Trace.WriteLine(e.ToString());
                Logger.GetLogger(this.GetType()).Error(e);
            }
        }

        /// <summary>
        /// this function checks all the parent categories of the activity; if one of them is
        /// the synced category, the activity is synced unless its category is shared as private
        /// </summary>
        ///
        private static bool ShouldSyncToServer(IActivity activity)
        {
            // Walks up from the activity's category through its parents and stops at the first one
            // whose ReferenceId equals CategoryPrefiller.MyCategories_ID. A null category, or a
            // chain that never reaches that id, gives false.
            bool success = false;
            IActivityCategory category = activity.Category;
            while (category != null)
            {
                if (category.ReferenceId == CategoryPrefiller.MyCategories_ID)
                {
                    success = true;
                    break;
                }
                if (category.Parent != null)
                {
                    category = category.Parent;
                }
                else
                {
                    break;
                }
            }
            if (!success)
            {
                return false;
            }
            // Only the activity's own category is checked for sharing, not its parents. A null
            // Share counts as shared, so only an explicit Private blocks the upload.
            ActivityCategorySyncInfo syncInfo = new ActivityCategorySyncInfo(activity.Category);
            ActivityCategorySyncInfo.Sharing? share_type = syncInfo.Share;

            if (share_type.HasValue && share_type.Value == ActivityCategorySyncInfo.Sharing.Private)
            {
                return false;
            }

            return true;
        }

        /// Uploads all new Equipment Items and earlier Equipment Items that haven't been uploaded yet.
        ///
        /// If the Equipment Items already have been uploaded once they won't be again unless their
        /// modification time is different from when they were uploaded.
        ///
        private void SyncEquipment(ILogbook logbook)
        {
            IList<IEquipmentItem> createItems = new List<IEquipmentItem>();
            IList<IEquipmentItem> updateItems = new List<IEquipmentItem>();
            IList<IEquipmentItem> updatePhotos = new List<IEquipmentItem>();
            IDictionary<long, IEquipmentItem> previousItems = new Dictionary<long, IEquipmentItem>();

            foreach (IEquipmentItem historyItem in logbook.Equipment)
            {
                EquipmentSyncInfo syncInfo = new EquipmentSyncInfo(historyItem);
                // Unlike activities, equipment has no category filter: every item with RemoteId 0
                // is created. Items with a negative id fall through all branches and are ignored.
                if (syncInfo.RemoteId == 0L)
                {
                    createItems.Add(historyItem);
                } else if (syncInfo.RemoteId > 0L)
                {
                    if (!previousItems.ContainsKey(syncInfo.RemoteId))
                        previousItems.Add(syncInfo.RemoteId, historyItem);

                    // The same rule as for activities: update when there is no sync date or the
                    // item was modified after its last sync.
                    bool recalculate = false;
                    DateTime modified = historyItem.Metadata.Modified;
                    if (!syncInfo.SyncDate.HasValue || modified > syncInfo.SyncDate.Value)
                        recalculate = true;

                    if (recalculate)
                        updateItems.Add(historyItem);

                    // The photo is queued only when its URL differs from the last one recorded,
                    // and when it is either null (removed) or points at neither ApiBaseDomain nor
                    // AWSUrl. A URL on those hosts means the photo came from the service itself,
                    // so it is not sent back.
                    string photo_url = ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service.GearService.PhotoUrl(historyItem);
                    if (photo_url != syncInfo.PhotoUrl)
                        //Don't upload photos that were downloaded and not changed (When photos aren't cheap)
                        if (photo_url == null ||
                            (photo_url.IndexOf(ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service.RemoteService.ApiBaseDomain) == -1 &&
                            photo_url.IndexOf(ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service.RemoteService.AWSUrl) == -1))
                        updatePhotos.Add(historyItem);
                }
            }

            IList<long> deleteItems = GetDeletedEquipmentList();
            // The photo uploads count toward the total, so one item can take up to two steps, one
            // for data and one for photo.
            float req_count = createItems.Count + updateItems.Count + deleteItems.Count + updatePhotos.Count;
            float step = 0;
            //Items that are not part of another item are created first.
            IList<IEquipmentItem> nonpart_createItems = new List<IEquipmentItem>();
            // Parents are created before parts, so a part's parent created in the same push
            // already has its remote id saved by the time the part is sent.
            IList<IEquipmentItem> part_createItems = new List<IEquipmentItem>();
            foreach (IEquipmentItem newitem in createItems)
            {
                if (newitem.PartOf == null)
                    nonpart_createItems.Add(newitem);
                else
                    part_createItems.Add(newitem);
            }
            // Going through both lists in order keeps a single step counter across the two groups
            // of creates.
            IList<IEquipmentItem>[] lists = new IList<IEquipmentItem>[] { nonpart_createItems, part_createItems };
            foreach (IList<IEquipmentItem> part_nonpart_lists in lists)
            {
                foreach (IEquipmentItem newitem in part_nonpart_lists)
                {
                    CreateEquipmentItem(newitem, req_count, step);
                    step++;
                    Synchronizer.Instance.SyncProgress = step / req_count; //fraction of progress for progress bar
                    if (Canceled) return;
                }
            }
            foreach (IEquipmentItem existingitem in updateItems)
            {
                UpdateEquipmentItem(existingitem, req_count, step);
                step++;
                Synchronizer.Instance.SyncProgress = step / req_count;
                if (Canceled) return;
            }
            foreach (IEquipmentItem existingitem in updatePhotos)
            {
                UpdateEquipmentPhoto(existingitem, req_count, step);
                step++;
                Synchronizer.Instance.SyncProgress = step / req_count;
                if (Canceled) return;
            }
            // Equipment deletions run last, after creates and updates, unlike activities, where
            // they run first. An id still held by a local item is only removed from the list, not
            // deleted on the server.
            foreach (long deleteitem in deleteItems)
            {
                if (!previousItems.ContainsKey(deleteitem))
                    DeleteEquipmentItem(deleteitem, req_count, step);
                else
                    RemoveDeletedEquipment(deleteitem);

                step++;
                Synchronizer.Instance.SyncProgress = step / req_count;
                if (Canceled) return;
            }
        }

        ///
        /// Creates a new Equipment Item with the values from the item and updates its sync info.
        ///
        private void CreateEquipmentItem(IEquipmentItem item, float count, float step)
        {
            // The item name appears in both the trace line and the progress text.
            string name = item.Name;
            Trace.WriteLine("SERVER> create gear " + name);
            Synchronizer.Instance.TaskText = string.Format(ResourceLookup.UI_Text_AddingNewEquipmentProgress, name, step + 1, count);
            try
            {
                RemoteService.CreateResult response =
                    GearService.CreateGear(LoginCookie, item);

                DateTime now = DateTime.Now.ToUniversalTime();
                EquipmentSyncInfo syncInfo = new EquipmentSyncInfo(item);
                syncInfo.RemoteId = response.Id;
                syncInfo.SyncDate = now;
                // Recording the current photo URL at creation means the next push does not see a
                // change and does not queue a separate photo upload.
                syncInfo.PhotoUrl = GearService.PhotoUrl(item);
                // As with activities, a zero id aborts before RefreshLocalActivities and Save, so
                // nothing is stored and the item is created again on a later push.
                if (syncInfo.RemoteId == 0L)
                {
                    throw new Exception(ResourceLookup.UI_Text_ProblemAddingEquipment);
                }
                syncInfo.RefreshLocalActivities();
                syncInfo.Save();
            }
            catch (Exception e)
            {
                Synchronizer.Instance.ErrorText = e.Message;
                Trace.WriteLine(e.ToString());
                Logger.GetLogger(this.GetType()).Error(e);
            }
        }

        ///
        /// Updates the existing Equipment Item on the server with the passed in item
        /// and updates its sync info.
        ///
        private void UpdateEquipmentItem(IEquipmentItem item, float count, float step)
        {
            string name = item.Name;
            Synchronizer.Instance.TaskText = string.Format(ResourceLookup.UI_Text_UpdatingExistingEquipmentProgress, name, step + 1, count);
            try
            {
                EquipmentSyncInfo syncInfo = new EquipmentSyncInfo(item);
                Trace.WriteLine("SERVER> update gear " + name);
                // Items reach here only with a positive RemoteId, so the guard protects against a
                // zero id.
                if (syncInfo.RemoteId != 0L)
                {
                    GearService.UpdateGear(LoginCookie, syncInfo.RemoteId, item);
                }
                syncInfo.RefreshLocalActivities();
                // The sync date is set after RefreshLocalActivities and the service call, so a
                // failure in either one leaves the item due for update again.
                syncInfo.SyncDate = DateTime.Now.ToUniversalTime();
                syncInfo.Save();
            }
            catch (Exception e)
            {
                Synchronizer.Instance.ErrorText = e.Message;
                Trace.WriteLine(e.ToString());
                Logger.GetLogger(this.GetType()).Error(e);
            }
        }

        /// <summary>
        /// Sends the item's photo and then records its URL, so the URL comparison in SyncEquipment
        /// matches from then on. On failure the URL is not recorded, and the photo is queued again
        /// next push.
        /// </summary>
        private void UpdateEquipmentPhoto(IEquipmentItem item, float count, float step)
        {
            string name = item.Name;
            Synchronizer.Instance.TaskText = string.Format(ResourceLookup.UI_Text_UpdatingExistingEquipmentProgress, name, step + 1, count);
            try
            {
                EquipmentSyncInfo syncInfo = new EquipmentSyncInfo(item);
                Trace.WriteLine("SERVER> update gear photo " + name);
                if (syncInfo.RemoteId != 0L)
                {
                    GearService.SetPhoto(LoginCookie, syncInfo.RemoteId, item);
                }
                syncInfo.PhotoUrl = GearService.PhotoUrl(item);
                syncInfo.Save();
            }
            catch (Exception e)
            {
                Synchronizer.Instance.ErrorText = e.Message;
                Trace.WriteLine(e.ToString());
                Logger.GetLogger(this.GetType()).Error(e);
            }
        }

        /// <summary>
        /// Deletes the server copy and then removes the id from the deleted-equipment list. A
        /// failure leaves the id in place.
        /// </summary>
        private void DeleteEquipmentItem(long id, float count, float step)
        {
            Synchronizer.Instance.TaskText = string.Format(ResourceLookup.UI_Text_DeleteExistingEquipmentProgress, step + 1, count);
            try
            {
                Trace.WriteLine("SERVER> delete gear " + id);
                GearService.DeleteGear(LoginCookie, id);
                RemoveDeletedEquipment(id);
            }
            catch (Exception e)
            {
                Synchronizer.Instance.ErrorText = e.Message;
                Trace.WriteLine(e.ToString());
                Logger.GetLogger(this.GetType()).Error(e);
            }
        }

        private void SyncAthleteHistory(ILogbook logbook)
        {
            // This stage reads the athlete from Plugin.Instance.Application.Logbook, not from the
            // logbook parameter. A null athlete ends the stage with no upload.
            Synchronizer.Instance.TaskText = ResourceLookup.UI_Text_UpdatingHealthInfo;

            IAthlete athlete = Plugin.Instance.Application.Logbook.Athlete;
            if (athlete == null)
                return;

            // Works on copies of the cached entries. GetChangedMetrics changes the copies in
            // place, and the stored cache is replaced only after UpdateMetrics succeeds, so a
            // failed upload leaves the old cache and the same changes are found again next push.
            IDictionary<string, IList<SyncInfo.MetricCacheEntry>> data = new Dictionary<string, IList<SyncInfo.MetricCacheEntry>>();
            foreach (string metricName in UserMetricService.AllMetrics)
            {
                IList<SyncInfo.MetricCacheEntry> current_list = new List<SyncInfo.MetricCacheEntry>();
                IList<SyncInfo.MetricCacheEntry> cached_list = Synchronizer.Instance.GetMetricCacheInfo(metricName);
                foreach (SyncInfo.MetricCacheEntry info in cached_list)
                    current_list.Add(new SyncInfo.MetricCacheEntry(info.utc, info.local, info.value));

                data.Add(metricName, current_list);
            }

            IDictionary<string, IList<UserMetricService.MetricValue>> mod_data = new Dictionary<string, IList<UserMetricService.MetricValue>>();
            bool anything_to_send = false;
            // Runs the comparison for every metric, even when an earlier one already found
            // changes, so that data holds each metric's updated cache.
            foreach (string metricName in UserMetricService.AllMetrics)
            {
                mod_data[metricName] = GetChangedMetrics(athlete, data[metricName], metricName);
                if (mod_data[metricName].Count > 0)
                    anything_to_send = true;
            }

            // With no changes, no request is sent and the stored cache is left as it was.
            if (anything_to_send)
            {
                try
                {
                    UserMetricService.UpdateMetrics(LoginCookie, mod_data);
                    foreach (string metricName in UserMetricService.AllMetrics)
                        Synchronizer.Instance.SetMetricCacheInfo(metricName, data[metricName]);
                }
                catch (Exception e)
                {
                    Synchronizer.Instance.ErrorText = e.Message;
                    Trace.WriteLine(e.ToString());
                    Logger.GetLogger(this.GetType()).Error(e);
                }
            }
        }

        private void SyncAthleteDiary(ILogbook logbook)
        {
            Synchronizer.Instance.TaskText = ResourceLookup.UI_Text_UpdatingDailyDiary;

            // The cache maps a date key to the diary text last pushed. A null cache skips the
            // diary stage completely.
            IDictionary<string, string> cache = Synchronizer.Instance.GetDiaryEntries();
            if (cache == null)
                return;

            // With no previous push date, each non-empty entry is uploaded whether or not the
            // cache already holds it.
            DateTime? lastPush = Synchronizer.Instance.LastDiaryPushDate;

            IDictionary<string, string> upload_list = new Dictionary<string, string>();

            foreach (DateTime entryTime in logbook.Athlete.InfoEntries.EntryDates)
            {
                // Builds the key that is used both for the cache and for the upload. For example,
                // 5 March 2023 becomes "05-03-2023", since "yyy" prints at least three year
                // digits.
                string date = entryTime.ToString("dd-MM-yyy");
                string text = logbook.Athlete.InfoEntries.EntryForDate(entryTime).DiaryText;

                // Non-empty text is sent when it is new or differs from the cache. Empty text is
                // sent as a deletion only if the cache has that date. If a date repeats, the first
                // entry wins.
                if (text != null && text.Length > 0)
                {
                    if ((!lastPush.HasValue || !cache.ContainsKey(date) || cache[date] != text) && !upload_list.ContainsKey(date))
                        upload_list.Add(date, text);
                }
                else if (cache.ContainsKey(date) && !upload_list.ContainsKey(date))
                    upload_list.Add(date, "");//flag for deletion

                // Each date that still has a local entry is removed from the cache. What is left
                // afterwards are dates with no local entry at all.
                if (cache.ContainsKey(date))
                    cache.Remove(date);
            }
            // The dates left in the cache no longer exist locally, so each is sent with empty text
            // to clear it on the server.
            foreach (KeyValuePair<string, string> cache_entry in cache)
                if (!upload_list.ContainsKey(cache_entry.Key))
                    upload_list.Add(cache_entry.Key, "");

            // The push date is updated after a successful upload or when nothing had to be sent.
            // After a failure it is left as it was. It uses local time, not UTC.
            if (upload_list.Count > 0)
            {
                try
                {
                    UserNoteService.SetUserNotes(LoginCookie, upload_list);
                    Synchronizer.Instance.LastDiaryPushDate = DateTime.Now;
                }
                catch (Exception e)
                {
                    Synchronizer.Instance.ErrorText = e.Message;
                    Trace.WriteLine(e.ToString());
                    Logger.GetLogger(this.GetType()).Error(e);
                }
            }
            else
                Synchronizer.Instance.LastDiaryPushDate = DateTime.Now;
        }
        /// <summary>
        /// Compares the athlete's values for one metric with the cached list, changing the list in
        /// place. It returns the values to upload: changed values with their cached UTC time, new
        /// values, and delete markers for entries that have disappeared.
        /// </summary>
        IList<UserMetricService.MetricValue> GetChangedMetrics(IAthlete athlete, IList<SyncInfo.MetricCacheEntry> cache, string metricName)
        {
            // Values are rounded before comparing: weight to 3 places, resting and maximum heart
            // rate to 2, all other metrics to 4. For example, a weight cached as 70.1234 and now
            // 70.1236 rounds to 70.123 both times, so nothing is sent.
            int round_places = 4;
            switch (metricName)
            {
                case "weight":
                    round_places = 3;
                    break;
                case "restingHeartrate":
                case "maximumHeartrate":
                    round_places = 2;
                    break;
            }
            IList<UserMetricService.MetricValue> upload_list = new List<UserMetricService.MetricValue>();
            // Indexes the cache by local entry date. If two cached entries share a date, only the
            // first one is matched or deleted.
            IDictionary<DateTime, SyncInfo.MetricCacheEntry> cache_by_date = new Dictionary<DateTime, SyncInfo.MetricCacheEntry>();
            foreach (SyncInfo.MetricCacheEntry cache_entry in cache)
                if (!cache_by_date.ContainsKey(cache_entry.local))
                    cache_by_date.Add(cache_entry.local, cache_entry);

            foreach (DateTime entryTime in athlete.InfoEntries.EntryDates)
            {
                IAthleteInfoEntry entry = athlete.InfoEntries.EntryForDate(entryTime);

                // A NaN value is skipped. If that date was cached, it stays in cache_by_date, and
                // the final loop sends a delete for it.
                float value = UserMetricService.ServerValue(entry, metricName);
                if (float.IsNaN(value))
                    continue;

                if (cache_by_date.ContainsKey(entryTime))
                {
                    // A changed value keeps its cached UTC time, so the server updates the same
                    // moment rather than adding a new one.
                    if (Math.Round(cache_by_date[entryTime].value, round_places) != Math.Round(value, round_places))
                    {
                        //Value was changed
                        upload_list.Add(new UserMetricService.MetricValue(cache_by_date[entryTime].utc, value));
                        cache_by_date[entryTime].value = value;
                    }
                    // Removing matched dates leaves cache_by_date holding only entries with no
                    // current value.
                    cache_by_date.Remove(entryTime);
                }
                else
                {
                    //Value is new
                    DateTime entryTimeUtc = entryTime.ToUniversalTime();
                    upload_list.Add(new UserMetricService.MetricValue(entryTimeUtc, value));
                    cache.Add(new SyncInfo.MetricCacheEntry(entryTimeUtc, entryTime, value));
                }
            }
            // Each leftover entry is sent as a delete marker at its cached UTC time and removed
            // from the cache list.
            foreach (SyncInfo.MetricCacheEntry remain in cache_by_date.Values)
            {
                //Value has been deleted
                //Use the sentinal value on the server to signal a delete on a particular day exists.
                upload_list.Add(ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service.UserMetricService.MetricValue.DeletedValue(remain.utc));
                cache.Remove(remain);
            }
            return upload_list;
        }
    }
}
