/*
 * Pulls remote changes into the local logbook in a fixed order: activities, then equipment, then
 * athlete metrics, then diary notes. Activities and gear are fetched page by page. Server-side
 * deletions are applied from the first page. Each item is then added or updated through a delegate
 * posted to the main window with BeginInvoke, so logbook writes run on the UI thread after the
 * worker has moved on. Progress text and per-item resume dates go to Synchronizer.Instance as
 * items are handled. Metrics are reconciled against a per-metric cache, and diary text is written
 * directly from the worker.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Generic;

using ZoneFiveSoftware.Common.Data;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Data.GPS;
using ZoneFiveSoftware.Common.Data.Measurement;

using ZoneFiveSoftware.Common.Visuals.Fitness;

using activityService = ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service.ActivityService;
using userService = ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service.UserMetricService;
using userNoteService = ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service.UserNoteService;
using gearService = ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service.GearService;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Sync
{
    /// <summary>
    /// Pull direction of a sync: every change flows from the remote service into the local logbook.
    /// </summary>
    class PullOperation : SyncOperation, ISyncOperation
    {
        /// <summary>
        /// Created once per operation from this.Logbook. It picks the category for newly added
        /// activities and re-applies the category when an activity is updated.
        /// </summary>
        CategoryPrefiller prefiller;
        
        public PullOperation(WorkerContext context) : base(context)
        {
            prefiller = new CategoryPrefiller(this.Logbook);
        }

        #region ISyncOperation Members

        public void Do()
        {
            // A read-only logbook gets no pull at all, and neither stored sync date is touched.
            if (Logbook.ReadOnly) return;

            // Captured before any request is made. The dates stored at the end are therefore the
            // moment this pull started, not the moment it finished.
            DateTime syncTime = DateTime.Now.ToUniversalTime();
               
            // Activities come first. Equipment, pulled next, queues its link rebuilding after the
            // activity delegates that register remote activity ids.
            SyncActivities();
            SyncEquipment();
            SyncAthleteHistory();
            SyncAthleteDiary();

            // If canceled, the per-item dates written inside SyncActivities and SyncEquipment stay
            // in place, so the next pull starts from the last item handled. The diary date is
            // never overwritten here.
            if (!this.Canceled)
            {
                Synchronizer.Instance.LastSyncDate = syncTime;
                Synchronizer.Instance.LastGearSyncDate = syncTime;
            }
        }
        #endregion

        /// <summary>
        /// Pages through remote activities changed since the last sync. It applies deletions, skips
        /// new activities whose start time matches an existing local one, and refetches full data
        /// only for new or edited activities.
        /// </summary>
        private void SyncActivities()
        {
            if (this.Canceled) return;

            // Read once, so every page request below uses the same lower bound even though
            // Synchronizer.Instance.LastSyncDate changes after each item.
            DateTime? syncFrom = this.LastSyncDate;

            // get a list of the remote activities that have changed
            Synchronizer.Instance.TaskText = ResourceLookup.UI_Text_CheckingForNewActivities;
            // Set before the total count is known.
            Synchronizer.Instance.SyncProgress = float.PositiveInfinity;
            
            activityService.GetFitnessActivityListResult fitnessActivityList =
                activityService.GetFitnessActivities(this.LoginCookie, 0, syncFrom);

            // Held as a float so totalProcessed / totalActivies is a fractional progress value.
            // With zero activities the inner loop never runs, so the division never happens.
            float totalActivies = fitnessActivityList.TotalActivities;
            float totalProcessed = 0;
            int pageFetched = 0;
            while (!this.Canceled)
            {
                // Deleted URIs are handled only on the first page; later pages contribute only
                // changed activities.
                if (pageFetched == 0)
                {
                    // delete any locally saved activities that have been deleted on the server
                    foreach (string uri in fitnessActivityList.DeletedActivityUris)
                    {
                        DeleteActivity(uri);
                    }
                }

                foreach (activityService.FitnessActivityInfo activityInfo in fitnessActivityList.Activities)
                {
                    if (this.Canceled) break;

                    // Builds the progress label. A 45-character name keeps its first 30 characters
                    // plus "...", then a space and the short start date are appended.
                    string sActivity = activityInfo.name;
                    if (sActivity.Length > 30) sActivity = sActivity.Substring(0, 30) + "...";
                    sActivity = sActivity + " " + activityInfo.startTime.ToShortDateString();

                    // totalProcessed + 1 shows the item as 1-based, for example "3 of 40" while
                    // two items are done.
                    Synchronizer.Instance.TaskText = string.Format(ResourceLookup.UI_Text_ReadingActivityProgress, sActivity, totalProcessed + 1, totalActivies);
                    Synchronizer.Instance.SyncProgress = totalProcessed / totalActivies;

                    // do we have this activity locally?
                    IActivity localActivity = GetExistingActivity(activityInfo.nid);

                    // No local activity is linked to this remote id.
                    if (localActivity == null)
                    {
                        // Remote start time converted to UTC before comparing it with local
                        // activities.
                        DateTime adjustedTime = activityInfo.startTime.ToUniversalTime();
                        // An unlinked local activity with the same start time blocks the add,
                        // which avoids a duplicate. The remote activity is not linked to it and
                        // not fetched.
                        if (!HasActivitySameStartTime(adjustedTime))
                        {
                            // add new local activity
                            activityService.FitnessActivityData fitnessActivity =
                                activityService.GetFitnessActivity(this.LoginCookie, activityInfo.uri);
                            AddActivity(fitnessActivity);
                        }
                        
                    }
                    else
                    {
                        // A linked activity whose changed time equals its created time was never
                        // edited remotely, so its full data is not fetched again.
                        if (activityInfo.changed != activityInfo.created)
                        {
                            // updated the local activity
                            activityService.FitnessActivityData fitnessActivity =
                                activityService.GetFitnessActivity(this.LoginCookie, activityInfo.uri);
                            UpdateActivity(localActivity, fitnessActivity);
                        }
                    }

                    // Written after every item, including skipped ones, as one second before this
                    // item's change time. A pull stopped part-way can then resume from here, and
                    // Do replaces the value with the start time when the pull finishes uncanceled.
                    Synchronizer.Instance.LastSyncDate = activityInfo.changed.AddSeconds(-1);
                    totalProcessed++;
                }

                pageFetched++;

                if (this.Canceled) break;
                // Stops once the pages fetched cover the reported total. With a page size of 25
                // and 60 activities: after page 1, 25 < 60; after page 2, 50 < 60; after page 3,
                // 75 >= 60, so it stops.
                if (pageFetched * Service.RemoteService.FetchSize >= totalActivies) break;

                // pageFetched doubles as the zero-based index of the next page.
                fitnessActivityList = activityService.GetFitnessActivities(this.LoginCookie, pageFetched, syncFrom);
            }
        }

        /// <summary>
        /// Delete an local activity when it is deleted on the server
        /// </summary>
        /// <param name="uri">The uri of the activity</param>
        private void DeleteActivity(string uri)
        {
            // The remote id is the text after the last slash, so ".../123" yields 123.
            int pos = uri.LastIndexOf('/');

            // A URI without any slash is ignored.
            if (pos == -1) return;

            // The trailing text must parse as a 64-bit integer, or XmlConvert throws and the
            // exception leaves SyncActivities.
            long id = System.Xml.XmlConvert.ToInt64(uri.Substring(pos+1));
            // A deleted remote activity that was never linked locally leaves nothing to remove.
            IActivity existing = GetExistingActivity(id);

            if (existing != null)
            {
                // remove local activity
                RemoveActivity(existing);
            }
        }

        /// <summary>
        /// Updates an existing local activity from remote server
        /// </summary>
        /// <param name="existing"></param>
        /// <param name="activityData"></param>
        private void UpdateActivity(IActivity existing, activityService.FitnessActivityData activityData)
        {
            // The update runs only while the main window is alive. Otherwise it is dropped with no
            // error and no sync info saved.
            IApplication app = Plugin.Instance.Application;
            if (!app.MainWindow.IsDisposed && !app.MainWindow.Disposing)
            {
                Form mainForm = app.MainWindow;

                // Runs later on the UI thread and captures existing and activityData. The worker
                // does not wait for it.
                MethodInvoker updateActivity = delegate
                {
                    // reset any values that should be re-applied

                    // Remove all laps first, since these laps include distances, energy and timer components which
                    // shouldn't be copied over after the activity has been created
                    existing.Laps.Clear();

                    // Every track and the timer pauses are cleared before UpdateActivityData
                    // copies the remote values. Tracks missing on the remote side therefore end up
                    // null rather than keeping stale local data.
                    existing.GPSRoute = null;
                    existing.ElevationMetersTrack = null;
                    existing.DistanceMetersTrack = null;
                    existing.HeartRatePerMinuteTrack = null;
                    existing.CadencePerMinuteTrack = null;
                    existing.PowerWattsTrack = null;
                    existing.TemperatureCelsiusTrack = null;
                    existing.VerticalOscillationMillimetersTrack = null;
                    existing.GroundContactTimeMillisecondsTrack = null;
                    existing.LeftPowerPercentTrack = null;
                    existing.TotalHemoglobinConcentrationTrack = null;
                    existing.SaturatedHemoglobinPercentTrack = null;

                    existing.TimerPauses.Clear();

                    // use the start time
                    existing.StartTime = activityData.startTime.ToUniversalTime();

                    Trace.WriteLine("<LOCAL update " + existing.ReferenceId + " (" + existing.StartTime.ToShortDateString() + " - " + existing.StartTime.ToShortTimeString() + ")");
                    // Name before the update, kept so it can be restored below. UpdateActivityData
                    // overwrites Name with the remote name.
                    string nameBefore = existing.Name;
                    Trace.WriteLine("Before category = " + CategoryPrefiller.CategoryPath(existing.Category, false));

                    // Copies all remote fields, saves the remote id, and registers the link before
                    // the category is recomputed.
                    UpdateActivityData(existing, activityData);

                    // The category is recomputed from the remote sport type and name after the
                    // data copy.
                    this.prefiller.UpdateCategory(existing, activityData.sportType, activityData.name);

                    Trace.WriteLine("After category = " + CategoryPrefiller.CategoryPath(existing.Category, false));

                    // Patch for setting the auto-name bug on updating
                    string nameAfter = CategoryPrefiller.CategoryPath(existing.Category, false);
                    // When the new category's path text equals the remote activity name, the
                    // pre-update name is put back. For example, remote name "Running" with
                    // category path "Running" keeps the earlier local name.
                    if (nameAfter == activityData.name)
                    {
                        existing.Name = nameBefore;
                    }

                    // make sure the latest local and remote ids are saved
                    ActivitySyncInfo syncInfo = new ActivitySyncInfo(existing);
                    // Saved a second time, after the category and name changes, to refresh
                    // SyncDate. The remote id was already stored by UpdateActivityData.
                    syncInfo.SyncDate = DateTime.Now.ToUniversalTime();
                    syncInfo.Save();
                };
                // BeginInvoke returns immediately. The logbook change, including the id
                // registration in UpdateActivityData, happens after this method returns.
                mainForm.BeginInvoke(updateActivity);
            }
        }

        /// <summary>
        /// Add a new local activity from remote server
        /// </summary>
        /// <param name="activityData">The remote activity</param>
        private void AddActivity(activityService.FitnessActivityData activityData)
        {
            // Same main-window guard as UpdateActivity: with a disposed window, nothing is added.
            IApplication app = Plugin.Instance.Application;
            if (!app.MainWindow.IsDisposed && !app.MainWindow.Disposing)
            {
                Form mainForm = app.MainWindow;

                MethodInvoker performAdd = delegate
                {
                    // The new activity starts at the remote start time in UTC. This matters
                    // because pool lengths are later offset from activity.StartTime.
                    IActivity activity = Logbook.Activities.Add(activityData.startTime.ToUniversalTime());
                    // Both flags are set before UpdateActivityData fills the entered totals. The
                    // pool branch there flips UseEnteredData only temporarily and restores this
                    // value.
                    activity.HasStartTime = true;
                    activity.UseEnteredData = true;

                    // In Online, settings name will override all prefilled settings
                    string nameBefore = activity.Name;

                    UpdateActivityData(activity, activityData);

                    // The category is chosen after the data copy, from the remote sport type and
                    // name.
                    activity.Category = this.prefiller.GetPreferredCategory(activityData.sportType, activityData.name);

                    // Patch for setting a category, which the plugin cannot find. The plugin then
                    // sets the auto-name to an empty, which is an error yet to be reported on
                    string nameAfter = CategoryPrefiller.CategoryPath(activity.Category, false);
                    // Same restore rule as in UpdateActivity: a category path equal to the remote
                    // name brings back the name the activity had before the data copy.
                    if (nameAfter == activityData.name)
                    {
                        activity.Name = nameBefore;
                    }

                    Trace.WriteLine("<LOCAL add new " + activity.ReferenceId + " (" + activity.StartTime.ToShortDateString() + " - " + activity.StartTime.ToShortTimeString() + ")");
                   
                    // make sure the latest local and remote ids are saved
                    ActivitySyncInfo syncInfo = new ActivitySyncInfo(activity);
                    // SyncDate refreshed after naming and category. RemoteId was saved inside
                    // UpdateActivityData.
                    syncInfo.SyncDate = DateTime.Now.ToUniversalTime();
                    syncInfo.Save();
                };
                // Posted to the UI thread. The worker continues with the next remote item without
                // waiting.
                mainForm.BeginInvoke(performAdd);
            }
        }
        
        /// <summary>
        /// Remove a local activity
        /// </summary>
        /// <param name="activity">The local activity to remove</param>
        private void RemoveActivity(IActivity activity)
        {
            // A disposed main window means the local activity stays and the pending remote delete
            // is not cleared.
            IApplication app = Plugin.Instance.Application;
            if (!app.MainWindow.IsDisposed && !app.MainWindow.Disposing)
            {
                Form mainForm = app.MainWindow;

                // Runs on the UI thread. The remote id is read from the activity object after it
                // has left the logbook.
                MethodInvoker performRemove = delegate
                {
                    // Logged before removal, while the activity's fields are still in place.
                    Trace.WriteLine("<LOCAL delete " + activity.ReferenceId + " (" + activity.StartTime.ToShortDateString() + " - " + activity.StartTime.ToShortTimeString() + ")");

                    // remove local activity
                    Logbook.Activities.Remove(activity);

                    // it is gone from the server already: not to be deleted there
                    RemoveDeletedActivity(new ActivitySyncInfo(activity).RemoteId);
                };
                mainForm.BeginInvoke(performRemove);
            }
        }

        /// <summary>
        /// Update local activity data from remote server
        /// </summary>
        /// <param name="activity">The local activity</param>
        /// <param name="activityData">The remote activity</param>
        private void UpdateActivityData(IActivity activity, activityService.FitnessActivityData activityData)
        {
            // Offset given in hours: -5 becomes -05:00 and 5.5 becomes 05:30.
            activity.TimeZoneUtcOffset = TimeSpan.FromHours(activityData.timezone);
            // Duration arrives in seconds.
            activity.TotalTimeEntered = TimeSpan.FromSeconds(activityData.duration);
            
            activity.TotalDistanceMetersEntered = activityData.totalDistance;
            // NaN marks a missing remote value and is stored as 0. Descent is stored as the
            // negated loss, so a loss of 120 becomes -120.
            activity.TotalAscendMetersEntered = !float.IsNaN(activityData.elevationGain) ? activityData.elevationGain : 0;
            activity.TotalDescendMetersEntered = !float.IsNaN(activityData.elevationLoss) ? -activityData.elevationLoss : 0;
            activity.AverageHeartRatePerMinuteEntered = !float.IsNaN(activityData.avgHeartRate) ? activityData.avgHeartRate : 0;
            activity.MaximumHeartRatePerMinuteEntered = !float.IsNaN(activityData.maxHeartRate) ? activityData.maxHeartRate : 0;
            activity.AverageCadencePerMinuteEntered = !float.IsNaN(activityData.avgCadence) ? activityData.avgCadence : 0;
            activity.MaximumCadencePerMinuteEntered = !float.IsNaN(activityData.maxCadence) ? activityData.maxCadence : 0;
            activity.AveragePowerWattsEntered = !float.IsNaN(activityData.avgPower) ? activityData.avgPower : 0;
            activity.MaximumPowerWattsEntered = !float.IsNaN(activityData.maxPower) ? activityData.maxPower : 0;
            // Kilojoules converted to kilocalories: 418.4 kJ gives 100 kcal.
            activity.TotalCalories = (float)Energy.Convert(activityData.kilojoules, Energy.Units.Kilojoule, Energy.Units.Kilocalorie);
            activity.Notes = activityData.notes;
            // Overwrites the local name. AddActivity and UpdateActivity saved the old name
            // beforehand for their restore rule.
            activity.Name = activityData.name;

            // Cleared so that repeated updates do not stack laps.
            activity.Laps.Clear();
            // Set if any lap of the activity carries at least one pool length. It switches on the
            // track rebuild and cadence recalculation below.
            bool poolLapFound = false;
            foreach (activityService.FitnessActivityLapData lapData in activityData.laps)
            {
                // Lap start in UTC and duration in seconds.
                ILapInfo lap = activity.Laps.Add(lapData.startTime.ToUniversalTime(), TimeSpan.FromSeconds(lapData.duration));
                lap.Rest = lapData.rest;
                lap.Notes = lapData.notes;
                lap.TotalDistanceMeters = lapData.distance;
                
                // Net change is gain minus loss, skipping NaN parts. Gain 30 and loss 12 give 18;
                // both missing give 0. Pool activities later overwrite this with NaN.
                float totalElevationChange = 0;
                if (!float.IsNaN(lapData.elevationGain))
                {
                    totalElevationChange += lapData.elevationGain;
                }
                if (!float.IsNaN(lapData.elevationLoss))
                {
                    totalElevationChange -= lapData.elevationLoss;
                }
                lap.ElevationChangeMeters = totalElevationChange;

                // Per-lap energy, heart rate, cadence and power are set only when present, so
                // missing values keep whatever Laps.Add left.
                if (!float.IsNaN(lapData.kilojoules))
                {
                    lap.TotalCalories = (float)Energy.Convert(lapData.kilojoules, Energy.Units.Kilojoule, Energy.Units.Kilocalorie);
                }
                
                if (!float.IsNaN(lapData.avgHeartRate))
                {
                    lap.AverageHeartRatePerMinute = lapData.avgHeartRate;
                }

                if (!float.IsNaN(lapData.avgCadence))
                {
                    lap.AverageCadencePerMinute = lapData.avgCadence;
                }

                if (!float.IsNaN(lapData.avgPower))
                {
                    lap.AveragePowerWatts = lapData.avgPower;
                }

                // pool lengths
                foreach (activityService.FitnessActivityPoolLength poolLengthData in lapData.poolLengths)
                {
                    poolLapFound = true;
                    // StartSeconds is counted from the activity start, not the lap start.
                    // activity.StartTime must therefore already hold the remote start, which both
                    // callers ensure.
                    DateTime startTime = activity.StartTime.AddSeconds(poolLengthData.StartSeconds);
                    IPoolLengthInfo poolLength = lap.PoolLengths.Add(startTime, poolLengthData.Duration);
                    poolLength.StrokeCount = poolLengthData.Strokes;
                    poolLength.StrokeType = poolLengthData.StrokeType;
                    poolLength.TotalDistanceMeters = poolLengthData.DistanceMeters;
                    // Explicit units are matched case-insensitively. Text other than "yard" or
                    // "meter" leaves the unit as it was.
                    if (poolLengthData.DistanceUnits.Length > 0)
                    {
                        switch (poolLengthData.DistanceUnits.ToLower())
                        {
                            case "yard": poolLength.DistanceUnits = Length.Units.Yard; break;
                            case "meter": poolLength.DistanceUnits = Length.Units.Meter; break;
                        }
                    }
                    else
                    {
                        // With no unit given, the unit whose value lies closer to a whole number
                        // wins, and ties go to Meter. 22.86 m is 25.00 yd (error 0 vs 0.14), so
                        // Yard. 25 m is about 27.34 yd (error 0 vs 0.34), so Meter.
                        double dYard = Length.Convert(poolLength.TotalDistanceMeters, Length.Units.Meter, Length.Units.Yard);
                        double errMeters = Math.Abs(poolLength.TotalDistanceMeters - Math.Round(poolLength.TotalDistanceMeters));
                        double errYardsConverted = Math.Abs(dYard - Math.Round(dYard));

                        poolLength.DistanceUnits = errYardsConverted < errMeters
                                                 ? Length.Units.Yard
                                                 : Length.Units.Meter;
                    }
                }
            }

            // Intensity, location, route and tracks are copied as given. A track whose key is
            // absent from dataTracks becomes null.
            activity.Intensity = activityData.intensity;
            activity.Location = activityData.locationName;
            activity.GPSRoute = activityData.gpsRoute;
            activity.ElevationMetersTrack = activityData.dataTracks.ContainsKey("elevation") ? activityData.dataTracks["elevation"] : null;
            // The distance entry is cast to IDistanceDataTrack, so that entry must hold that type.
            activity.DistanceMetersTrack = activityData.dataTracks.ContainsKey("distance") ? (IDistanceDataTrack)activityData.dataTracks["distance"] : null;
            activity.HeartRatePerMinuteTrack = activityData.dataTracks.ContainsKey("heartrate") ? activityData.dataTracks["heartrate"] : null;
            activity.CadencePerMinuteTrack = activityData.dataTracks.ContainsKey("cadence") ? activityData.dataTracks["cadence"] : null;
            activity.PowerWattsTrack = activityData.dataTracks.ContainsKey("power") ? activityData.dataTracks["power"] : null;
            activity.TemperatureCelsiusTrack = activityData.dataTracks.ContainsKey("temperature") ? activityData.dataTracks["temperature"] : null;
            activity.VerticalOscillationMillimetersTrack = activityData.dataTracks.ContainsKey("vertical_oscillation") ? activityData.dataTracks["vertical_oscillation"] : null;
            activity.GroundContactTimeMillisecondsTrack = activityData.dataTracks.ContainsKey("ground_contact_time") ? activityData.dataTracks["ground_contact_time"] : null;
            activity.LeftPowerPercentTrack = activityData.dataTracks.ContainsKey("left_power_percent") ? activityData.dataTracks["left_power_percent"] : null;
            activity.TotalHemoglobinConcentrationTrack = activityData.dataTracks.ContainsKey("total_hemoglobin_conc") ? activityData.dataTracks["total_hemoglobin_conc"] : null;
            activity.SaturatedHemoglobinPercentTrack = activityData.dataTracks.ContainsKey("saturated_hemoglobin_percent") ? activityData.dataTracks["saturated_hemoglobin_percent"] : null;
            
            //
            // Pool activities: rebuild the distance and cadence tracks
            // from the pool lengths within each lap.
            //
            if (poolLapFound)
            {
                // Fresh tracks replace whatever distance and cadence came from the remote data.
                // They are rebuilt purely from the pool lengths.
                activity.DistanceMetersTrack = new DistanceDataTrack2();
                activity.CadencePerMinuteTrack = new NumericTimeDataSeries2();

                //
                // Remove premature elevation figures
                //
                foreach (ILapInfo lap in activity.Laps)
                {
                    // Replaces the per-lap elevation computed above for every lap of a pool
                    // activity.
                    lap.ElevationChangeMeters = Single.NaN;
                }                
                
                
                //
                // Retrieve detailed info for track
                // 
                float dist = 0.0f;
                // MinValue means no start point yet. It becomes the start of the first pool length
                // in the first lap that has any.
                DateTime curDate = DateTime.MinValue;

                // curTrackDist is the cumulative distance at the start of the current length, and
                // curPoolLaneDist the cumulative distance at its end. Both carry across laps.
                double curTrackDist = 0.0;
                double curPoolLaneDist = 0.0;

                for (int lapIndex = 0; lapIndex < activity.Laps.Count; ++lapIndex)
                {
                    ILapInfo lap = activity.Laps[lapIndex];

                    // Laps before the first lap with pool lengths do not set the starting point.
                    if (curDate == DateTime.MinValue && lap.PoolLengths.Count > 0) curDate = lap.PoolLengths[0].StartTime;

                    dist += lap.TotalDistanceMeters;

                    if (lap.PoolLengths.Count > 0)
                    {
                        // Calculate duration of poollengths and distribute the lap time to the
                        // poollengths.
                        TimeSpan spTotalPoolLengthTime = new TimeSpan(0);
                        foreach (IPoolLengthInfo pl in lap.PoolLengths)
                        {
                            spTotalPoolLengthTime = spTotalPoolLengthTime.Add(pl.TotalTime);
                        }

                        // A lap whose lengths add up to zero seconds contributes no track points.
                        if (spTotalPoolLengthTime.TotalSeconds > 0)
                        {
                            TimeSpan spLapTime = lap.TotalTime;
                            // Scaling factor
                            double curFactor = spLapTime.TotalSeconds / spTotalPoolLengthTime.TotalSeconds;
                            
                            // Begin distributing time and distance
                            double timeAccumulated = 0.0;
                            // Length ends are measured from this lap's first length, not from
                            // curDate. Each lap's timing is thus anchored to its own first length.
                            DateTime poolLengthStartTime = lap.PoolLengths[0].StartTime;
                            for (int poolLengthIndex = 0; poolLengthIndex < lap.PoolLengths.Count; ++poolLengthIndex)
                            {
                                IPoolLengthInfo pl = lap.PoolLengths[poolLengthIndex];


                                // Accumulate scaled time for pool length
                                timeAccumulated += pl.TotalTime.TotalSeconds;
                                // Rounding the running total, not each length, keeps errors from
                                // adding up. The last length ends at the rounded lap time.
                                double scaledTime = Math.Round(timeAccumulated * curFactor);

                                // Add entry into track
                                DateTime poolLengthEndTime = poolLengthStartTime.AddSeconds(scaledTime);

                                curPoolLaneDist += pl.TotalDistanceMeters;

                                // Two points per length: its start at the previous cumulative
                                // distance, and its end at the new total. 25 m lengths give
                                // (start, 0), (end1, 25), then (end1+1s, 25), (end2, 50).
                                activity.DistanceMetersTrack.Add(curDate, (float)curTrackDist);
                                activity.DistanceMetersTrack.Add(poolLengthEndTime, (float) curPoolLaneDist);


                                TimeSpan totLapLengthTime = pl.TotalTime;
                                // Lengths without a duration get no cadence points, which avoids
                                // dividing by zero.
                                if (totLapLengthTime.TotalSeconds > 0)
                                {
                                    // Strokes per minute from the unscaled length time: 18 strokes
                                    // in 30 s gives 36. The value is held flat across the scaled
                                    // span.
                                    float cadence = (float)(pl.StrokeCount / pl.TotalTime.TotalSeconds * 60);
                                    activity.CadencePerMinuteTrack.Add(curDate, cadence);
                                    activity.CadencePerMinuteTrack.Add(poolLengthEndTime, cadence);
                                }

                                curTrackDist = curPoolLaneDist;
                                // The next length starts one second after this end, so its start
                                // point never shares a timestamp with this end point.
                                curDate = poolLengthEndTime.AddSeconds(1);
                            }
                        }
                    }
                }
            }

            // Timer Pauses
            activity.TimerPauses.Clear();
            // Remote pauses replace the local ones, with both ends converted to UTC.
            foreach (IValueRange<DateTime> timerPause in activityData.timerStops)
            {
                activity.TimerPauses.Add(
                    new ValueRange<DateTime>(timerPause.Lower.ToUniversalTime(), timerPause.Upper.ToUniversalTime()));
            }

            // Calculate average and maximum cadence
            if (poolLapFound)
            {
                // Determine info based on used track
                bool saveUseEnteredData = activity.UseEnteredData;
                // The cache info is read while entered data is switched off. Its cadence figures
                // then come from the tracks just rebuilt rather than from the entered fields.
                activity.UseEnteredData = false;  // Force it to recalculate
                ActivityInfo thisInfo = ActivityInfoCache.Instance.GetInfo(activity);
 
                // Use calculated value
                activity.AverageCadencePerMinuteEntered = thisInfo.AverageCadence;
                // These figures overwrite the remote average and maximum cadence copied earlier.
                activity.MaximumCadencePerMinuteEntered = thisInfo.MaximumCadence;
                
                // Revert status
                activity.UseEnteredData = saveUseEnteredData;
                // Cleared after the flag is restored, so no info computed under the temporary
                // setting stays cached.
                ActivityInfoCache.Instance.ClearInfo(activity);
            }


            // Just to be safe, create sync info after everything has been saved.
            // Also set the modified time in the same save operation, so that it's consistent
            DateTime time = DateTime.Now.ToUniversalTime();
            // Links the activity to its remote id and records the sync time.
            ActivitySyncInfo syncInfo = new ActivitySyncInfo(activity);
            syncInfo.RemoteId = activityData.nid;
            syncInfo.SyncDate = time;
            syncInfo.Save();
            // Registers the id so GetExistingActivity finds this activity for later items,
            // including equipment links rebuilt in UpdateEquipmentData.
            AddExistingActivity(syncInfo.RemoteId, activity);

            // Modified uses the same timestamp as SyncDate.
            activity.Metadata.Modified = time;
        }

        /// <summary>
        /// Syncs the athlete's history down from the remote sync partner
        /// </summary>
        private void SyncAthleteHistory()
        {
            if (this.Canceled) return;

            Synchronizer.Instance.TaskText = ResourceLookup.UI_Text_CheckingForHeathInfo;
            Synchronizer.Instance.SyncProgress = float.PositiveInfinity;

            IAthlete athlete = Plugin.Instance.Application.Logbook.Athlete;
            // Without an athlete nothing is fetched.
            if (athlete == null) return;

            userService.GetMetricsResult allMetrics = userService.GetMetrics(this.LoginCookie);

            // The loop runs over the known names, not the response. A known name absent from the
            // response is treated as empty, which clears all its cached values locally.
            foreach (string metricName in userService.AllMetrics)
            {
                UpdateMetrics(athlete, metricName, allMetrics.metrics);
            }
        }

        /// <summary>
        /// Applies one metric's remote values to the athlete and keeps the cache in step. New or
        /// changed dates are written, unchanged ones are skipped, and cached dates missing remotely
        /// are cleared.
        /// </summary>
        private void UpdateMetrics(IAthlete athlete, string metricName,
            IDictionary<string, IList<userService.MetricValue>> allMetrics)
        {
            // Defaults to empty, so a metric missing from the response deletes every cached value
            // below.
            IList<userService.MetricValue> metrics = new List<userService.MetricValue>();
            if (allMetrics.ContainsKey(metricName))
            {
                metrics = allMetrics[metricName];
            }

            // This list is changed in place by the Add and Remove calls below.
            IList<SyncInfo.MetricCacheEntry> cacheInfo = Synchronizer.Instance.GetMetricCacheInfo(metricName);
            IDictionary<DateTime, SyncInfo.MetricCacheEntry> cacheLookup =
                new Dictionary<DateTime, SyncInfo.MetricCacheEntry>();
            // The lookup is keyed by UTC date. For duplicate dates only the first entry is looked
            // up; later duplicates stay in the list and are never removed here.
            foreach (SyncInfo.MetricCacheEntry entry in cacheInfo)
            {
                if (!cacheLookup.ContainsKey(entry.utc))
                {
                    cacheLookup.Add(entry.utc, entry);
                }
            }

            // update any new or changed values
            foreach (userService.MetricValue metric in metrics)
            {
                // The athlete is written with the local form of the remote UTC date.
                DateTime localDateTimeKind = metric.date.ToLocalTime();
                // check if new or updated
                if (!cacheLookup.ContainsKey(metric.date) || cacheLookup[metric.date].value != metric.value)
                {
                    // value changed, update athlete
                    userService.SetLocalValue(athlete, metricName, localDateTimeKind, metric.value);
                }

                // update cache
                if (cacheLookup.ContainsKey(metric.date))
                {
                    // update existing cache entry since local time must have changed
                    cacheLookup[metric.date].value = metric.value;
                }
                else
                {
                    // add new cache entry
                    SyncInfo.MetricCacheEntry newEntry =
                        new SyncInfo.MetricCacheEntry(metric.date, localDateTimeKind, metric.value);
                    cacheInfo.Add(newEntry);
                }

                // clear entry since we've already handled it
                cacheLookup.Remove(metric.date);
            }

            // handle any remaining deleted values
            foreach (KeyValuePair<DateTime, SyncInfo.MetricCacheEntry> metricPair in cacheLookup)
            {
                // Whatever is left in the lookup was cached but is no longer remote. With cached
                // dates A and B and remote date A only, B's local value is set to NaN and its
                // cache entry dropped.
                userService.SetLocalValue(athlete, metricName, metricPair.Value.local, float.NaN);

                // remove info from the cache
                cacheInfo.Remove(metricPair.Value);
            }
        }

        /// <summary>
        /// Syncs the athlete's equipment down from the remote sync partner
        /// </summary>
        private void SyncEquipment()
        {
            if (this.Canceled) return;

            // Read once, so every page uses the same lower bound while LastGearSyncDate advances
            // per item.
            DateTime? syncFrom = LastGearSyncDate;

            // get a list of the remote gear items that have changed
            Synchronizer.Instance.TaskText = ResourceLookup.UI_Text_CheckingForNewEquipment;
            Synchronizer.Instance.SyncProgress = float.PositiveInfinity;

            gearService.GetGearListResult gearList =
                gearService.GetGear(this.LoginCookie, 0, syncFrom);

            // Float for fractional progress. With zero gear the division is never reached.
            float totalGear = gearList.TotalGear;
            float totalProcessed = 0;
            int pageFetched = 0;
            while (!this.Canceled)
            {
                // Gear deletions are applied only from the first page.
                if (pageFetched == 0)
                {
                    // delete any locally saved gear that have been deleted on the server
                    foreach (string uri in gearList.DeletedGearUris)
                    {
                        DeleteEquipment(uri);
                    }
                }

                foreach (gearService.GearInfo gearInfo in gearList.GearItems)
                {
                    if (this.Canceled) break;

                    string sName = gearInfo.name;
                    // Names over 30 characters are cut to 30 plus "...". Unlike activities, no
                    // date is appended.
                    if (sName.Length > 30) sName = sName.Substring(0, 30) + "...";

                    // Reuses the activity progress format with the gear name and counts.
                    Synchronizer.Instance.TaskText = string.Format(ResourceLookup.UI_Text_ReadingActivityProgress, sName, totalProcessed + 1, totalGear);
                    Synchronizer.Instance.SyncProgress = totalProcessed / totalGear;

                    // do we have this equipment locally?
                    IEquipmentItem localEquipment = GetExistingEquipment(gearInfo.id, gearInfo.guid);

                    if (localEquipment == null)
                    {
                        // add new local equipment
                        gearService.GearData gear =
                            gearService.GetGearItem(this.LoginCookie, gearInfo.uri);
                        AddEquipment(gear);

                    }
                    else
                    {
                        // Gear never edited remotely (changed equal to created) is not refetched.
                        if (gearInfo.changed != gearInfo.created)
                        {
                            // updated the local gear
                            gearService.GearData gear =
                                gearService.GetGearItem(this.LoginCookie, gearInfo.uri);
                            UpdateEquipment(localEquipment, gear);
                        }
                    }

                    // One second before this item's change time, so a canceled pull resumes here.
                    // Do overwrites it on an uncanceled finish.
                    Synchronizer.Instance.LastGearSyncDate = gearInfo.changed.AddSeconds(-1);
                    totalProcessed++;
                }

                pageFetched++;

                if (this.Canceled) break;
                // Same coverage test as the activity pages: stop once pages times page size
                // reaches the total.
                if (pageFetched * Service.RemoteService.FetchSize >= totalGear) break;

                gearList = gearService.GetGear(this.LoginCookie, pageFetched, syncFrom);
            }
        }

        /// <summary>
        /// Delete an local gear when it is deleted on the server
        /// </summary>
        /// <param name="uri">The uri of the gear</param>
        private void DeleteEquipment(string uri)
        {
            // Same id parsing as DeleteActivity: the text after the last slash must be a 64-bit
            // integer, or XmlConvert throws.
            int pos = uri.LastIndexOf('/');

            if (pos == -1) return;

            long id = System.Xml.XmlConvert.ToInt64(uri.Substring(pos + 1));
            // Looked up by remote id alone. A miss leaves nothing to remove.
            IEquipmentItem existing = GetExistingEquipment(id, "");

            if (existing != null)
            {
                // remove local gear
                RemoveEquipment(existing);
            }
        }

        /// <summary>
        /// Updates an existing local equipment from remote server
        /// </summary>
        /// <param name="existing"></param>
        /// <param name="gearData"></param>
        private void UpdateEquipment(IEquipmentItem existing, gearService.GearData gearData)
        {
            // A disposed main window drops the update without saving sync info.
            IApplication app = Plugin.Instance.Application;
            if (!app.MainWindow.IsDisposed && !app.MainWindow.Disposing)
            {
                Form mainForm = app.MainWindow;

                MethodInvoker updateEquipment = delegate
                {
                    // Exceptions, such as a missing owner from UpdateEquipmentData, are caught on
                    // the UI thread and reported through ErrorText, the trace and the logger. The
                    // worker has already moved on.
                    try
                    {
                        Trace.WriteLine("<LOCAL update equipment" + existing.ReferenceId + " (" + existing.Name + ")");

                        UpdateEquipmentData(existing, gearData);
                        // A null URL leaves the photo as it is, an empty one removes it, and a
                        // different one attaches a new WebImage. An unchanged URL keeps the
                        // current image object.
                        if (gearData.photoUrl != null)
                        {
                            if (gearData.photoUrl.Length == 0)
                            {
                                // delete image
                                existing.Photo = null;
                            }
                            else if (existing.Photo == null || existing.Photo.Url != gearData.photoUrl)
                            {
                                // change/set image
                                existing.Photo = new WebImage(gearData.photoUrl);
                            }
                        }

                        // make sure the latest local and remote ids are saved
                        EquipmentSyncInfo syncInfo = new EquipmentSyncInfo(existing);
                        // SyncDate refreshed after the photo change. RemoteId was saved in
                        // UpdateEquipmentData.
                        syncInfo.SyncDate = DateTime.Now.ToUniversalTime();
                        syncInfo.Save();
                    }
                    catch (Exception e)
                    {
                        Synchronizer.Instance.ErrorText = e.Message;
                        Trace.WriteLine(e.ToString());
                        Logger.GetLogger(this.GetType()).Error(e);
                    }
                };
                mainForm.BeginInvoke(updateEquipment);
            }
        }

        /// <summary>
        /// Add a new local equipment from remote server
        /// </summary>
        /// <param name="gearData">The remote equipment</param>
        private void AddEquipment(gearService.GearData gearData)
        {
            // Guarded like UpdateEquipment: nothing is added if the main window is gone.
            IApplication app = Plugin.Instance.Application;
            if (!app.MainWindow.IsDisposed && !app.MainWindow.Disposing)
            {
                Form mainForm = app.MainWindow;

                MethodInvoker performAdd = delegate
                {
                    try
                    {
                        // The item is added to the logbook before its data is filled in. If
                        // UpdateEquipmentData throws, the item stays in the logbook without its
                        // remote link saved.
                        IEquipmentItem item = Logbook.Equipment.Add();

                        UpdateEquipmentData(item, gearData);
                        if (gearData.photoUrl != null)
                        {
                            // A null URL leaves the new item's photo unset, and an empty URL sets
                            // it to null.
                            item.Photo = gearData.photoUrl.Length > 0 ? new WebImage(gearData.photoUrl) : null;
                        }

                        Trace.WriteLine("<LOCAL add new equipment " + item.ReferenceId + " (" + item.Name + ")");

                        // make sure the latest local and remote ids are saved
                        EquipmentSyncInfo syncInfo = new EquipmentSyncInfo(item);
                        syncInfo.SyncDate = DateTime.Now.ToUniversalTime();
                        syncInfo.Save();
                    }
                    catch (Exception e)
                    {
                        Synchronizer.Instance.ErrorText = e.Message;
                        Trace.WriteLine(e.ToString());
                        Logger.GetLogger(this.GetType()).Error(e);
                    }
                };
                mainForm.BeginInvoke(performAdd);
            }
        }

        /// <summary>
        /// Remove a local equipment
        /// </summary>
        /// <param name="item">The local equipment to remove</param>
        private void RemoveEquipment(IEquipmentItem item)
        {
            // Nothing is removed when the main window is disposed.
            IApplication app = Plugin.Instance.Application;
            if (!app.MainWindow.IsDisposed && !app.MainWindow.Disposing)
            {
                Form mainForm = app.MainWindow;

                // No try/catch here: an exception raised in this delegate stays on the UI thread
                // and is not routed to ErrorText.
                MethodInvoker performRemove = delegate
                {
                    Trace.WriteLine("<LOCAL delete equipment " + item.Name);

                    // remove local gear
                    Logbook.Equipment.Remove(item);

                    // it is gone from the server already: not to be deleted there
                    RemoveDeletedEquipment(new EquipmentSyncInfo(item).RemoteId);
                };
                mainForm.BeginInvoke(performRemove);
            }
        }

        /// <summary>
        /// Update local equipment data from remote server
        /// </summary>
        /// <param name="item">The local equipment</param>
        /// <param name="gearData">The remote equipment</param>
        private void UpdateEquipmentData(IEquipmentItem item, gearService.GearData gearData)
        {
            IEquipmentItem partOf = null;

            // A partOf of 0 means a top-level item. Otherwise the owner must already be linked
            // locally, or the method throws before changing any field. An owner added earlier in
            // this pull is found only after its queued delegate has run.
            if (gearData.partOf != 0)
            {
                // we need to find the remote owner gear
                partOf = GetExistingEquipment(gearData.partOf, "");
                if (partOf == null)
                {
                    throw new Exception("Cannot update part '" + gearData.brand + " - " + gearData.model + "'. Owner doesn't exist.");
                }
            }

            // always assign owner without triggering owner's modified date to update
            item.PartOf = partOf;

            // Only top-level items take the remote type. Parts keep their current type.
            if (partOf == null)
            {
                item.Type = gearData.type;
            }

            item.Brand = gearData.brand;
            item.Model = gearData.model;
            item.WeightKilograms = gearData.weight;
            item.WeightUnits = gearData.weightUnits;
            item.DatePurchased = gearData.purchaseDate;
            item.PurchaseLocation = gearData.purchaseLocation;
            item.PurchasePrice = gearData.purchasePrice;
            item.Notes = gearData.notes;
            item.InUse = gearData.inUse;
            // The expected-life field set depends on the unit: DISTANCE sets kilometers plus prior
            // kilometers, TIME sets hours, AGE sets months. Any other value leaves all life fields
            // unchanged, and the fields of the other modes are never reset.
            switch (gearData.useUnits)
            {
                case "DISTANCE":
                    item.ExpectedLifeKilometers = gearData.expectedLife;
                    item.ExtraKilometersUsed = gearData.priorUse;
                    break;
                case "TIME":
                    item.ExpectedLifeHours = gearData.expectedLife;
                    break;
                case "AGE":
                    item.ExpectedLifeMonths = gearData.expectedLife;
                    break;
            }

            // Don't maintain activity modify date. When this equipment changes,
            // we're going to change all the activities' modified time as well.
            // Hold on to the old value before removing/adding any activities. We'll
            // restore it afterwards
            IDictionary<IActivity, DateTime> savedModifyDates = new Dictionary<IActivity, DateTime>();

            // clean up activities first, to save any with bad local references
            IDictionary<string, IActivity> newActivities = new Dictionary<string, IActivity>();
            // Snapshot of each currently linked activity's modified date, taken before any link
            // changes.
            foreach (IActivity activity in item.ActivitiesUsedWith)
            {
                if (!savedModifyDates.ContainsKey(activity))
                    savedModifyDates.Add(activity, activity.Metadata.Modified);

                ActivitySyncInfo syncInfo = new ActivitySyncInfo(activity);
                // An activity with no remote id (RemoteId <= 0) exists only locally. It is set
                // aside so it stays linked after the clear.
                if (syncInfo.RemoteId <= 0 && !newActivities.ContainsKey(activity.ReferenceId))
                {
                    newActivities.Add(activity.ReferenceId, activity);
                }
            }

            // clear the existing activities and map in the latest activities from remote
            item.ActivitiesUsedWith.Clear();

            // add any existing activities from remote
            foreach (long activityId in gearData.activities)
            {
                // Remote activity ids without a local match are skipped. The ReferenceId test
                // keeps an activity from being added twice.
                IActivity existingActivity = GetExistingActivity(activityId);
                if (existingActivity != null && !newActivities.ContainsKey(existingActivity.ReferenceId))
                {
                    item.ActivitiesUsedWith.Add(existingActivity);
                }
            }

            // add any new activities & upload them next sync
            foreach (IActivity activity in newActivities.Values)
            {
                // Local-only activities are linked again after the remote set.
                item.ActivitiesUsedWith.Add(activity);
            }

            // restore activity modify dates
            foreach (KeyValuePair<IActivity, DateTime> pair in savedModifyDates)
            {
                // Only activities linked before the rebuild are restored. Activities newly linked
                // from remote ids are not in the dictionary.
                pair.Key.Metadata.Modified = pair.Value;
            }

            // make sure the latest local and remote ids are saved
            DateTime time = DateTime.Now.ToUniversalTime();
            EquipmentSyncInfo equipmentSyncInfo = new EquipmentSyncInfo(item);
            // Links the item to its remote id and records the sync time.
            equipmentSyncInfo.RemoteId = gearData.id;
            equipmentSyncInfo.SyncDate = time;
            equipmentSyncInfo.Save();
            // Registers the id so later parts can find this item as their owner, and later
            // deletions can find it.
            AddExistingEquipment(equipmentSyncInfo.RemoteId, item);

            // Set the modified time in the same save operation, so that it's consistent
            item.Metadata.Modified = time;
        }

        /// <summary>
        /// Syncs the athlete's diary down from the remote sync partner
        /// </summary>
        private void SyncAthleteDiary()
        {
            // Read once, so every page uses the same lower bound.
            DateTime? syncFrom = LastDiarySyncDate;

            // get a list of the remote diary entries that have changed
            Synchronizer.Instance.TaskText = ResourceLookup.UI_Text_CheckingForNewDailyDiaryEntries;
            Synchronizer.Instance.SyncProgress = float.PositiveInfinity;

            userNoteService.GetUserNotesResult userNotes =
                userNoteService.GetUserNotes(this.LoginCookie, 0, syncFrom);

            // A float total gives fractional progress. Zero notes means the division is never
            // reached.
            float totalNotes = userNotes.TotalNotes;
            float totalProcessed = 0;
            int pageFetched = 0;
            while (!this.Canceled)
            {
                foreach (userNoteService.NoteInfo noteInfo in userNotes.NoteItems)
                {
                    if (this.Canceled) break;

                    Synchronizer.Instance.SyncProgress = totalProcessed / totalNotes;
                    // Written directly from the worker, not through BeginInvoke like activities
                    // and gear.
                    Logbook.Athlete.InfoEntries.EntryForDate(noteInfo.date).DiaryText = noteInfo.text;
                    // Recorded with the Synchronizer alongside the logbook write.
                    Synchronizer.Instance.SetDiaryEntry(noteInfo.date, noteInfo.text);

                    // Set to the note's exact change time, without the one-second back-off used
                    // for activities and gear. Do never overwrites it.
                    Synchronizer.Instance.LastDiarySyncDate = noteInfo.changed;

                    totalProcessed++;
                }

                pageFetched++;

                if (this.Canceled) break;
                // Same page-coverage stop rule as the other pulls.
                if (pageFetched * Service.RemoteService.FetchSize >= totalNotes) break;

                userNotes = userNoteService.GetUserNotes(this.LoginCookie, pageFetched, syncFrom);
            }
        }

        /// <summary>
        /// IWebImage implementation that references an image on the web.
        /// </summary>
        public class WebImage : IWebImage
        {
            /// <summary>
            /// A fresh GUID string per instance, so replacing a photo with the same URL still
            /// yields a new ReferenceId.
            /// </summary>
            string referenceId;
            string url;

            public WebImage(string url)
            {
                // The id is generated in the constructor and never changes afterwards.
                referenceId = Guid.NewGuid().ToString();
                this.url = url;
            }
            #region IWebImage Members

            public string ReferenceId
            {
                get { return referenceId; }
            }

            public string Url
            {
                get { return url; }
            }

            #endregion
        }
    }
}
