/*
 * Derives and caches summary figures for one activity: moving, stopped and paused time, distance,
 * speed, elevation, grade, heart rate, cadence and power statistics, zone breakdowns, and lap
 * details for recorded laps, fixed-distance laps and distance markers. Almost everything rests on
 * CalculateDistanceTrack, which either walks the recorded distance track against the timer pauses
 * or builds a track from laps and entered totals. Each Calculate method runs once, guarded by its
 * cached field, and nothing in the class clears those fields. Public members take lock(this) and
 * run the calculations they need, so later stages read movingDistanceTrack and NonMovingTimes
 * already built.
 */
using System;
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Data;
using ZoneFiveSoftware.Common.Data.GPS;
using ZoneFiveSoftware.Common.Data.Algorithm;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    /// <summary>
    /// This class encapsulates the logic for deriving summary information and tracks from an activity
    /// into a format that applications of the Activity logic can use.  Getting this to behave like
    /// we want it can be difficult, so we have encapsulated all of this into one class.  It figures
    /// out what things we need, from what sources, and caches them for faster retrieval in the future.
    /// </summary>
    public class ActivityInfo
    {
        /// <summary>
        /// Start Summary Information
        /// </summary>
        private System.DateTime allTrackEarliest = DateTime.MinValue;
        /// <summary>
        /// Both bounds use DateTime.MinValue to mean "not found yet". CalculateTrackEarliestLatest
        /// rescans while either one is still MinValue, so an activity with no timed series scans
        /// again on every call and ActualTrackTime stays zero.
        /// </summary>
        private System.DateTime allTrackLatest = DateTime.MinValue;
        private IActivity activity;
        /// <summary>
        /// Option flags are read while a calculation runs (IncludeStopped, IncludePaused, smoothing
        /// seconds, cutoffs). Results already cached are not recomputed if the options change
        /// later.
        /// </summary>
        private IActivityInfoOptions options;
        /// <summary>
        /// Null until CalculateDistanceTrack first runs, and being non-null is the cache flag for
        /// the whole distance and time calculation. It can end up as the activity's own
        /// DistanceMetersTrack, a track derived from the GPS route, or a DistanceDataTrack2 built
        /// in this class.
        /// </summary>
        private IDistanceDataTrack actualDistanceTrack;
        /// <summary>
        /// Cumulative distance at each point of the actual track, with paused portions removed.
        /// During detected stops it stays flat unless IncludeStopped is set. Speed, grade and
        /// distance laps all read this field directly after a getter has built it.
        /// </summary>
        private DistanceDataTrack2 movingDistanceTrack;
        /// <summary>
        /// Intervals between consecutive distance points whose speed fell below the category's
        /// StoppedMetersPerSecond. NonMovingTimes combines them with the timer pauses.
        /// </summary>
        private IValueRangeSeries<System.DateTime> nonMovingTimes = null;
        /// <summary>
        /// Distance summed over the unpaused share of every segment, whether it was moving or
        /// stopped.
        /// </summary>
        private double totalDistanceNonPaused = 0;
        /// <summary>
        /// Same sum, limited to segments judged as moving.
        /// </summary>
        private double totalDistanceMoving = 0;
        /// <summary>
        /// Moving seconds from the distance walk, plus track time before or after the distance
        /// track that AddTrackTimeOusideDistanceTrack adds.
        /// </summary>
        private System.TimeSpan totalTimeMoving = System.TimeSpan.Zero;
        /// <summary>
        /// Seconds of segments below the stop speed, with any overlap with timer pauses removed.
        /// </summary>
        private System.TimeSpan totalTimeStoppedNotPaused = System.TimeSpan.Zero;
        /// <summary>
        /// Timer-pause time that overlaps the span of all tracks, or the span of the built distance
        /// track on the entered-data path.
        /// </summary>
        private System.TimeSpan totalTimePaused = System.TimeSpan.Zero;

        /// <summary>
        /// Only stores the two references. All calculation waits for the first property or method
        /// that needs it.
        /// </summary>
        public ActivityInfo(IActivity activity, IActivityInfoOptions options)
        {
            this.activity = activity;
            this.options = options;
        }

        /// <summary>
        /// The activity this information is calculated from.
        /// </summary>
        public IActivity Activity { get { return activity; } }
        /// <summary>
        /// A friendly description of the activity, may be the name of the activity or the category and date.
        /// </summary>
        public string Description
        {
            // A named activity gives its name and the short local start date. An unnamed one gives
            // the category name, then the location when it is not empty, then the date, each
            // separated by one space.
            get
            {
                lock (this)
                {
                    string description;
                    if (activity.Name.Length > 0)
                    {
                        description = activity.Name + " " + activity.StartTime.ToLocalTime().ToShortDateString();
                    }
                    else
                    {
                        description = activity.Category.Name;
                        if (activity.Location.Length > 0)
                        {
                            description += " " + activity.Location;
                        }
                        description += " " + activity.StartTime.ToLocalTime().ToShortDateString();
                    }
                    return description;
                }
            }
        }
        /// <summary>
        /// The duration of this activity, taking into account the option flags to include paused or stopped time.
        /// </summary>
        public System.TimeSpan Time
        {
            // Picks the duration in a fixed order. Entered total time wins when UseEnteredData is
            // set. Otherwise the summed pool lengths win when any lap has a pool length. Otherwise
            // entered time is used when no series has data. Otherwise the result is TimeNonPaused
            // with IncludeStopped, or TimeMoving without it.
            get
            {
                lock (this)
                {
                    if (activity.UseEnteredData) return activity.TotalTimeEntered;

                    bool hasLaps = false;

                    System.TimeSpan lapTotalTime = System.TimeSpan.Zero;
                    // Only pool lengths with a positive StrokeCount add time, yet any pool length
                    // at all selects this result. Example: lengths of 30 s with 18 strokes and 15
                    // s with 0 strokes give 30 s. If every length has 0 strokes, the result is
                    // zero.
                    foreach (ILapInfo lapInfo in activity.Laps)
                    {
                        foreach (IPoolLengthInfo poolLength in lapInfo.PoolLengths)
                        {
                            hasLaps = true;
                            if (poolLength.StrokeCount > 0)
                            {
                                lapTotalTime += poolLength.TotalTime;
                            }
                        }
                    }

                    if (hasLaps)
                    {
                        return lapTotalTime;
                    }

                    // With no recorded series there is nothing to measure, so the entered total is
                    // used even when UseEnteredData is off.
                    if (!HasAnyTrackData) return activity.TotalTimeEntered;

                    CalculateDistanceTrack();

                    if (options.IncludeStopped)
                    {
                        return TimeNonPaused;
                    }
                    else
                    {
                        return TimeMoving;
                    }
                }
            }
        }
        /// <summary>
        /// The end time of the activity.  If we have track data afterwards we use that end time
        /// so the activity appears to end after the last track time point.
        /// </summary>
        public System.DateTime EndTime
        {
            // Takes the later of the last track timestamp and StartTime plus Time. Example: start
            // 10:00, Time 50 min and last track point 10:55 give 10:55; with Time 70 min the
            // result is 11:10. Without a start time the track end is returned, which is
            // DateTime.MinValue when no series has data.
            get
            {
                lock (this)
                {
                    System.DateTime endTime = ActualTrackEnd;
                    if (activity.HasStartTime)
                    {
                        System.DateTime endTimeFromDuration = activity.StartTime.Add(Time);
                        if (endTimeFromDuration > endTime)
                        {
                            endTime = endTimeFromDuration;
                        }
                    }
                    return endTime;
                }
            }
        }
        /// <summary>
        /// Time we are stopped during this activity.  Can either just be the stopped time
        /// or both stopped time and paused time.
        /// </summary>
        public System.TimeSpan StoppedTime
        {
            get
            {
                lock (this)
                {
                    CalculateDistanceTrack();
                    // IncludePaused adds timer-pause time to the stopped figure. Without it, only
                    // the speed-detected stops count.
                    if (options.IncludePaused) return TimeNotMoving;
                    else return TimeNotMovingNonPaused;
                }
            }
        }
        /// <summary>
        /// Time that has elapsed on the track that is recorded as paused.  This may include
        /// stopped time as well as the PauseTimes in the activity.
        /// </summary>
        public System.TimeSpan TimePaused
        {
            get
            {
                lock (this)
                {
                    CalculateDistanceTrack();
                    return totalTimePaused;
                }
            }
        }
        /// <summary>
        /// Time that has elapsed on the track, not recorded as paused.  This may include
        /// stopped time, it does not include any of the PauseTimes in the activity.
        /// </summary>
        public System.TimeSpan TimeNonPaused
        {
            get
            {
                lock (this)
                {
                    CalculateDistanceTrack();
                    // Track span minus paused time. Example: a track from 10:00 to 11:00 with a
                    // timer pause from 10:20 to 10:30 gives 50 min, with stops still included.
                    return ActualTrackTime - TimePaused;
                }
            }
        }
        /// <summary>
        /// Time that has elapsed on the track, and travel has been recorded.  This
        /// time does not include stopped time or any of the PauseTimes in the activity.
        /// This is the duration of the activity, unless you are using the option flag to
        /// include stopped time.
        /// </summary>
        public System.TimeSpan TimeMoving
        {
            get
            {
                lock (this)
                {
                    CalculateDistanceTrack();
                    return totalTimeMoving;
                }
            }
        }
        /// <summary>
        /// Time that movement is not recorded on the activity.  This includes
        /// stopped time and the PauseTimes in the activity.
        /// </summary>
        public System.TimeSpan TimeNotMoving
        {
            get
            {
                lock (this)
                {
                    CalculateDistanceTrack();
                    // The distance walk removes paused seconds from each stopped segment before
                    // counting it, so adding the two totals does not count any second twice.
                    return totalTimeStoppedNotPaused + totalTimePaused;
                }
            }
        }
        /// <summary>
        /// Time that movement is not recorded on the activity, and the time is not
        /// marked as paused.  This is the StoppedTime of this activity unless you are
        /// using the option to include paused time.
        /// </summary>
        public System.TimeSpan TimeNotMovingNonPaused
        {
            get
            {
                lock (this)
                {
                    CalculateDistanceTrack();
                    return totalTimeStoppedNotPaused;
                }
            }
        }
        /// <summary>
        /// Duration from the start of the track to end of the track.  This is not
        /// all the time that movement is recorded or not, and does not include
        /// paused time as defined as time between PauseTimes in the activity.
        /// </summary>
        public System.TimeSpan ActualTrackTime
        {
            get
            {
                lock (this)
                {
                    CalculateTrackEarliestLatest();
                    // Zero unless both bounds were found in some series.
                    if (allTrackEarliest != DateTime.MinValue && allTrackLatest != DateTime.MinValue)
                    {
                        return allTrackLatest - allTrackEarliest;
                    }
                    return System.TimeSpan.Zero;
                }
            }
        }
        /// <summary>
        /// Time of the earliest data point on any of the track in the activity.  This
        /// is not always the same as the start time of the activity.
        /// </summary>
        public System.DateTime ActualTrackStart
        {
            get
            {
                lock (this)
                {
                    CalculateTrackEarliestLatest();
                    return allTrackEarliest;
                }
            }
        }
        /// <summary>
        /// Time of the latest data point on any of the track in the activity.  This
        /// may not be the same as the end time of the activity.
        /// </summary>
        public System.DateTime ActualTrackEnd
        {
            get
            {
                lock (this)
                {
                    CalculateTrackEarliestLatest();
                    return allTrackLatest;
                }
            }
        }
        /// <summary>
        /// All the times that are not considered to be moving, the stopped time and any
        /// times in the activity PauseTimes time, if those options are turned on.
        /// </summary>
        public IValueRangeSeries<System.DateTime> NonMovingTimes
        {
            get
            {
                lock (this)
                {
                    CalculateDistanceTrack();
                    // With IncludeStopped, or when no stops were detected, the activity's own
                    // TimerPauses object is returned as is. Otherwise the result is a new series
                    // holding the timer pauses followed by the detected stop intervals.
                    IValueRangeSeries<System.DateTime> nonMovingTimes = activity.TimerPauses;
                    if (!options.IncludeStopped && this.nonMovingTimes.Count > 0)
                    {
                        nonMovingTimes = new ValueRangeSeries<System.DateTime>();
                        foreach (IValueRange<System.DateTime> r in activity.TimerPauses)
                        {
                            nonMovingTimes.Add(r);
                        }
                        foreach (IValueRange<System.DateTime> r in this.nonMovingTimes)
                        {
                            nonMovingTimes.Add(r);
                        }
                    }
                    return nonMovingTimes;
                }
            }
        }

        /// <summary>
        /// Distance we have traveled in the activity.  This is based on the option flags and
        /// the meters per second.  This is not the total track length by default.
        /// </summary>
        public double DistanceMeters
        {
            get
            {
                lock (this)
                {
                    // Entered distance wins when UseEnteredData is set, or when neither the GPS
                    // route nor the distance track has points. Otherwise IncludeStopped picks
                    // distance that includes stopped segments over moving-only distance.
                    if (activity.UseEnteredData || !HasDistanceData) return activity.TotalDistanceMetersEntered;
                    if (options.IncludeStopped) return DistanceMetersNonPaused;
                    return DistanceMetersMoving;
                }
            }
        }
        /// <summary>
        /// Distance traveled not including time recorded as paused.  This includes distance traveled stopped.
        /// </summary>
        public double DistanceMetersNonPaused
        {
            get
            {
                lock (this)
                {
                    CalculateDistanceTrack();
                    return totalDistanceNonPaused;
                }
            }
        }
        /// <summary>
        /// Distance traveled only moving, excludes distance traveled during paused and stopped time.
        /// </summary>
        public double DistanceMetersMoving
        {
            get
            {
                lock (this)
                {
                    CalculateDistanceTrack();
                    return totalDistanceMoving;
                }
            }
        }
        /// <summary>
        /// A data track of distance traveled, where the value jumps to 0 when we are stopped and distance is not increasing.
        /// </summary>
        public IDistanceDataTrack MovingDistanceMetersTrack
        {
            get
            {
                lock (this)
                {
                    CalculateDistanceTrack();
                    return movingDistanceTrack;
                }
            }
        }
        /// <summary>
        /// A data track of distance traveled, interpolating from the last known data point when we need to.
        /// </summary>
        public IDistanceDataTrack ActualDistanceMetersTrack
        {
            get
            {
                lock (this)
                {
                    CalculateDistanceTrack();
                    return actualDistanceTrack;
                }
            }
        }
        /// <summary>
        /// Widens a single time range over every timed series of the activity, using the same
        /// twelve series that HasAnyTrackData checks.
        /// </summary>
        private void CalculateTrackEarliestLatest()
        {
            if (allTrackEarliest == DateTime.MinValue ||
                allTrackLatest == DateTime.MinValue)
            {
                // Both bounds are reset so that a half-set pair from an earlier call cannot
                // survive. Each non-empty series then widens the range.
                allTrackEarliest = DateTime.MinValue;
                allTrackLatest = DateTime.MinValue;
                SetEarliestLatest(activity.GPSRoute, ref allTrackEarliest, ref allTrackLatest);
                SetEarliestLatest(activity.ElevationMetersTrack, ref allTrackEarliest, ref allTrackLatest);
                SetEarliestLatest(activity.DistanceMetersTrack, ref allTrackEarliest, ref allTrackLatest);
                SetEarliestLatest(activity.HeartRatePerMinuteTrack, ref allTrackEarliest, ref allTrackLatest);
                SetEarliestLatest(activity.CadencePerMinuteTrack, ref allTrackEarliest, ref allTrackLatest);
                SetEarliestLatest(activity.PowerWattsTrack, ref allTrackEarliest, ref allTrackLatest);
                SetEarliestLatest(activity.TemperatureCelsiusTrack, ref allTrackEarliest, ref allTrackLatest);
                SetEarliestLatest(activity.VerticalOscillationMillimetersTrack, ref allTrackEarliest, ref allTrackLatest);
                SetEarliestLatest(activity.GroundContactTimeMillisecondsTrack, ref allTrackEarliest, ref allTrackLatest);
                SetEarliestLatest(activity.LeftPowerPercentTrack, ref allTrackEarliest, ref allTrackLatest);
                SetEarliestLatest(activity.TotalHemoglobinConcentrationTrack, ref allTrackEarliest, ref allTrackLatest);
                SetEarliestLatest(activity.SaturatedHemoglobinPercentTrack, ref allTrackEarliest, ref allTrackLatest);
            }
        }
        /// <summary>
        /// Uses StartTime as the series start and the timestamp of the last entry as its end, so it
        /// relies on the entries being in time order. Null or empty series are skipped.
        /// </summary>
        private void SetEarliestLatest<T>(ITimeDataSeries<T> data, ref System.DateTime earliest, ref System.DateTime latest)
        {
            if (data != null && data.Count > 0)
            {
                SetEarliestLatest(data.StartTime, data.EntryDateTime(data[data.Count - 1]), ref earliest, ref latest);
            }
        }
        /// <summary>
        /// The MinValue sentinel lets the first range be adopted as it is. Example: GPS from 10:00
        /// to 11:00 and heart rate from 09:58 to 10:59 give an earliest time of 09:58 and a latest
        /// time of 11:00.
        /// </summary>
        private void SetEarliestLatest(System.DateTime start, System.DateTime end, ref System.DateTime earliest, ref System.DateTime latest)
        {
            if (earliest == DateTime.MinValue || start < earliest) earliest = start;
            if (latest == DateTime.MinValue || end > latest) latest = end;
        }
        /// <summary>
        /// Calculate the distance track, total distance, and various total times together.
        /// We can't easily separate out these calculations to make it easier to maintain, so keep
        /// these together to perform all of them at once.
        /// </summary>
        private void CalculateDistanceTrack()
        {
            // Cache guard for the whole calculation. The fields are allocated before any work, so
            // a nested call that arrives here mid-run returns at once instead of starting over.
            // One such path is BuildLapDetailInfoFromRecordedLaps reading EndTime and then Time.
            if (actualDistanceTrack != null) return;

            // Fresh empty tracks keep every later reader non-null, even on the early-return paths.
            actualDistanceTrack = new DistanceDataTrack2();
            movingDistanceTrack = new DistanceDataTrack2();
            nonMovingTimes = new ValueRangeSeries<System.DateTime>();

            // CalcSpeedFromDistanceTrack prefers the recorded distance track and falls back to
            // GPS. Otherwise GPS is preferred and the distance track is the fallback. If both are
            // null, the empty DistanceDataTrack2 above remains.
            if (activity.CalcSpeedFromDistanceTrack)
            {
                if (activity.DistanceMetersTrack != null)
                {
                    actualDistanceTrack = activity.DistanceMetersTrack;
                }
                else
                    if (activity.GPSRoute != null)
                {
                    actualDistanceTrack = activity.GPSRoute.GetDistanceMetersTrack();
                }
            }
            else
            {
                // If we have GPS data we will infer distance and ignore the supplied distance track because it has edits that I don't trust to corrollate with the GPS.
                if (activity.GPSRoute != null)
                {
                    actualDistanceTrack = activity.GPSRoute.GetDistanceMetersTrack();
                }
                else
                    // Otherwise, use the given distance track (if any) or they should have entered distance information (in which case we ignore the track).
                    if (activity.DistanceMetersTrack != null)
                {
                    actualDistanceTrack = activity.DistanceMetersTrack;
                }
            }

            // Pool-length laps always take the built-track path, whatever distance source exists.
            bool hasLaps = false;
            foreach (ILapInfo lapInfo in activity.Laps)
            {
                if (lapInfo.PoolLengths != null && lapInfo.PoolLengths.Count > 0)
                {
                    hasLaps = true;
                    break;
                }
            }

            // Pool lengths, a missing source, or an empty source all switch to the built track.
            // The walk below needs at least one recorded point.
            if (hasLaps || actualDistanceTrack == null || actualDistanceTrack.Count == 0)
            {
                // No distance track, or data still not properly detected, fake up a distance track based on total distance and total time.
                CalculateDistanceTrackFromEnteredInformation();
                return;
            }

            // Whole-second accumulators. Each segment's unpaused time is cast to int before
            // adding, so fractional seconds are dropped per segment.
            int totalTimeStoppedNotPausedSeconds = 0;
            int totalTimeMovingSeconds = 0;

            // Cursor into TimerPauses. It only moves forward, so the walk relies on the pauses
            // being in ascending time order.
            IValueRange<System.DateTime> currentTimerPause = null;
            int TimerPauseIndex = 0;
            if (TimerPauseIndex < activity.TimerPauses.Count)
            {
                currentTimerPause = activity.TimerPauses[TimerPauseIndex];
            }
            ITimeValueEntry<float> last = null;
            DateTime lastTime = DateTime.MinValue;
            // Each pass handles the segment from the previous point to this one. The first point
            // only seeds last and lastTime and writes a 0 m entry to the moving track.
            foreach (ITimeValueEntry<float> current in actualDistanceTrack)
            {
                DateTime currentTime = actualDistanceTrack.EntryDateTime(current);
                if (last != null)
                {
                    // Elapsed seconds and distance gained over this segment, both measured from
                    // the track's own entries.
                    float elapsed = current.ElapsedSeconds - last.ElapsedSeconds;
                    float distance = current.Value - last.Value;

                    bool isMoving = true;
                    if (elapsed > 0)
                    {
                        float speed = distance / elapsed;
                        // Example: 3 m in 2 s is 1.5 m/s, which counts as moving when the
                        // category's StoppedMetersPerSecond is 0.5. A segment with no elapsed time
                        // stays moving.
                        isMoving = speed >= activity.Category.StoppedMetersPerSecond;
                    }

                    if (!isMoving)
                    {
                        // The stop is recorded for the full segment time, including any part that
                        // lies inside a timer pause.
                        nonMovingTimes.Add(new ValueRange<System.DateTime>(lastTime, currentTime));
                    }

                    // remainingElapsed starts as the full segment and loses every second that
                    // overlaps a timer pause. Pauses that end by currentTime are passed, so one
                    // long segment can cross several pauses. When the current pause runs past
                    // currentTime, isFirstTime ends the loop and that pause stays current for the
                    // next segment.
                    float remainingElapsed = elapsed;
                    bool isFirstTime = true;
                    while (currentTimerPause != null && currentTime > currentTimerPause.Lower && isFirstTime && remainingElapsed > 0)
                    {
                        // The pause is still open at currentTime. Example: a segment from 10:00:00
                        // to 10:00:10 with a pause from 10:00:04 to 10:00:20 keeps 10 − 6 = 4 s.
                        // The next segment, 10:00:10 to 10:00:20, lies wholly inside the pause and
                        // keeps 0 s.
                        if (currentTime <= currentTimerPause.Upper)
                        {
                            if (lastTime <= currentTimerPause.Lower)
                            {
                                // Current time is within the pause, last time was before pause.
                                remainingElapsed -= (float)(currentTime - currentTimerPause.Lower).TotalSeconds;
                            }
                            else
                            {
                                // Current time and last time are both within the pause.
                                remainingElapsed = 0;
                            }
                        }
                        else
                        {
                            // The pause closed by currentTime. A pause wholly inside the segment
                            // removes its full length. One that began before lastTime removes only
                            // its tail from lastTime. One that ended before lastTime removes
                            // nothing and is just passed.
                            if (lastTime <= currentTimerPause.Lower)
                            {
                                // Current time is after the pause, last time was before pause.
                                remainingElapsed -= (float)(currentTimerPause.Upper - currentTimerPause.Lower).TotalSeconds;
                            }
                            else if (lastTime <= currentTimerPause.Upper)
                            {
                                remainingElapsed -= (float)(currentTimerPause.Upper - lastTime).TotalSeconds;
                            }

                        }
                        // Only a pause that has ended by currentTime is passed. For example, the
                        // 10:00:04 to 10:00:20 pause above stays current until the segment ending
                        // at 10:00:20.
                        if (currentTime >= currentTimerPause.Upper)
                        {
                            TimerPauseIndex++;
                            if (TimerPauseIndex < activity.TimerPauses.Count)
                            {
                                currentTimerPause = activity.TimerPauses[TimerPauseIndex];
                            }
                            else
                            {
                                currentTimerPause = null;
                            }
                        }
                        else
                        {
                            isFirstTime = false;
                        }
                    }

                    // Distance is scaled by the unpaused fraction of the segment. Example: 100 m
                    // over 10 s with 4 s unpaused adds 40 m. A zero-length segment keeps a ratio
                    // of 1, so distance recorded at the same timestamp counts in full but adds no
                    // time.
                    float remainingRatio = 1;
                    if (elapsed > 0)
                    {
                        remainingRatio = remainingElapsed / elapsed;
                    }

                    totalDistanceNonPaused += distance * remainingRatio;
                    if (isMoving)
                    {
                        totalDistanceMoving += distance * remainingRatio;
                        // The int cast truncates each segment, so ten segments of 1.9 s add 10 s,
                        // not 19 s.
                        totalTimeMovingSeconds += (int)remainingElapsed;
                    }
                    else
                    {
                        totalTimeStoppedNotPausedSeconds += (int)remainingElapsed;
                    }
                }
                // The moving track follows whichever distance total matches the IncludeStopped
                // choice, so Speed and laps see stopped distance only when that option is on.
                if (options.IncludeStopped)
                {
                    movingDistanceTrack.Add(currentTime, (float)totalDistanceNonPaused);
                }
                else
                {
                    movingDistanceTrack.Add(currentTime, (float)totalDistanceMoving);
                }
                last = current;
                lastTime = currentTime;
            }
            movingDistanceTrack.Capacity = movingDistanceTrack.Count;

            // Only the stopped seconds are converted here. Moving seconds wait until after paused
            // time is known.
            totalTimeStoppedNotPaused = System.TimeSpan.FromSeconds(totalTimeStoppedNotPausedSeconds);

            CalculateTrackEarliestLatest();
            // Paused time is measured over the span of all tracks, not only the distance track.
            // This keeps TimeNonPaused (track span minus this value) in line with ActualTrackTime.
            totalTimePaused = DateTimeRangeSeries.TimePaused(allTrackEarliest, allTrackLatest, activity.TimerPauses);
            totalTimeMoving = System.TimeSpan.FromSeconds(totalTimeMovingSeconds);

            // Must run last, because it reads totalTimeMoving, totalTimePaused and the track
            // bounds set just above.
            AddTrackTimeOusideDistanceTrack();
        }
        /// <summary>
        /// Call this after totalTimeMoving, allTrackEarliest and allTrackLatest are
        /// calculated and the moving distance track is built.  The totalTimeMoving does
        /// not include track time from before the distance track begins, or the track time from
        /// after the distance track ends.  Since totalTimeMoving controls the activity time,
        /// this can cause an activity that was moving to appear to stop when we don't have enough
        /// information to infer distance moving.  Add that time to totalTimeMoving so the movement
        /// stops later in the activity on the tracks.
        /// </summary>
        private void AddTrackTimeOusideDistanceTrack()
        {
            // Only adds time when some series gave both bounds.
            if (allTrackEarliest != DateTime.MinValue && allTrackLatest != DateTime.MinValue)
            {
                // Example: heart rate from 09:58, distance from 10:00 to 11:00, and a track ending
                // at 11:01. This adds 2 min before and 1 min after, less any timer pause inside
                // those stretches.
                if (actualDistanceTrack.Count > 0 && actualDistanceTrack.StartTime != DateTime.MinValue)
                {
                    DateTime firstDataPointTime = actualDistanceTrack.StartTime;
                    DateTime lastDataPointTime = actualDistanceTrack.EntryDateTime(actualDistanceTrack[actualDistanceTrack.Count - 1]);
                    if (allTrackEarliest < firstDataPointTime)
                    {
                        totalTimeMoving += DateTimeRangeSeries.TimeNotPaused(allTrackEarliest, firstDataPointTime, activity.TimerPauses);
                    }
                    if (allTrackLatest > lastDataPointTime)
                    {
                        totalTimeMoving += DateTimeRangeSeries.TimeNotPaused(lastDataPointTime, allTrackLatest, activity.TimerPauses);
                    }
                }
                else
                {
                    // With no distance points, the whole track span less paused time is treated as
                    // moving.
                    totalTimeMoving += allTrackLatest - allTrackEarliest - totalTimePaused;
                }
            }
        }
        /// <summary>
        /// Call this if we don't have track data, or our track data is not filled in good enough to
        /// determine the speed.  This assumes that distance changes evenly with time, and no
        /// time is stopped.
        /// </summary>
        private void CalculateDistanceTrackFromEnteredInformation()
        {
            // Resets every output, then lays a piecewise-linear distance track through the lap
            // ends, held flat across timer pauses. There is no stop detection on this path, so
            // stopped time stays zero and the moving track equals the actual one.
            actualDistanceTrack = new DistanceDataTrack2();
            movingDistanceTrack = new DistanceDataTrack2();
            nonMovingTimes = new ValueRangeSeries<System.DateTime>();

            totalDistanceNonPaused = 0;
            totalDistanceMoving = 0;
            totalTimeStoppedNotPaused = System.TimeSpan.Zero;
            totalTimePaused = System.TimeSpan.Zero;
            totalTimeMoving = System.TimeSpan.Zero;

            // A recorded series of any kind, heart rate alone for instance, sets the time span.
            // Only when there is none do the entered start and total time define it.
            DateTime startTime = ActualTrackStart;
            DateTime endTime = ActualTrackEnd;

            if (startTime == DateTime.MinValue || endTime == DateTime.MinValue)
            {
                startTime = activity.StartTime;
                endTime = activity.StartTime + activity.TotalTimeEntered;
            }
            // If there is still no span, the outputs stay as empty tracks and zero totals.
            if (startTime == DateTime.MinValue || endTime == DateTime.MinValue)
            {
                return;
            }

            // Unpaused length of the span, used to share an entered distance among laps by elapsed
            // time.
            System.TimeSpan totalTime = DateTimeRangeSeries.TimeNotPaused(startTime, endTime, activity.TimerPauses);

            // With laps present the method continues even at zero time or distance, so lap
            // distances can still shape the track.
            if (activity.Laps.Count == 0)
            {
                if (totalTime.TotalSeconds == 0 || activity.TotalDistanceMetersEntered == 0)
                {
                    return;
                }
            }

            // Detailed track information, for distributing the total distance over all distance fields on laps.
            IList<LapDetailInfo> lapDetails = BuildLapDetailInfoFromRecordedLaps();

            // Determine how we're going to calculate missing distance.
            float startDistanceToDistribute = activity.TotalDistanceMetersEntered;
            // Example: laps of 1000 m and NaN with 5000 m entered. The first lap's value zeroes
            // the amount to share, so the second lap gets 0 m instead of a share of 5000 m.
            foreach (LapDetailInfo lapDetail in lapDetails)
            {
                if (!float.IsNaN(lapDetail.LapDistanceMeters))
                {
                    // Once a manual distance is specified on a lap, the whole activity is manual distance based.
                    startDistanceToDistribute = 0;
                }
            }

            // Lap elapsed offsets are chained in order, so each lap's StartElapsed is the previous
            // lap's EndElapsed as just updated.
            foreach (LapDetailInfo lapDetail in lapDetails)
            {
                if (lapDetail.PriorLap != null)
                {
                    lapDetail.StartElapsed = lapDetail.PriorLap.EndElapsed;
                }
                // LapElapsed is recomputed as unpaused time between the lap's start and end. This
                // replaces the recorded TotalTime that BuildLapDetailInfoFromRecordedLaps copied
                // in.
                lapDetail.LapElapsed = DateTimeRangeSeries.TimeNotPaused(lapDetail.StartTime, lapDetail.EndTime, activity.TimerPauses);

                // NaN lap distances are filled in proportion to elapsed time, or set to 0 when
                // there is nothing to share.
                AdjustEmptyLapDetailLapDistance(lapDetail, startDistanceToDistribute, totalTime);
            }

            // With no recorded laps, one lap spans the entered start to start plus entered time
            // and carries the entered distance, so the loop below still has an end point.
            if (lapDetails.Count == 0)
            {
                LapDetailInfo lapDetail = new LapDetailInfo();
                lapDetail.StartTime = activity.StartTime;
                lapDetail.EndTime = activity.StartTime + activity.TotalTimeEntered;
                lapDetail.LapDistanceMeters = activity.TotalDistanceMetersEntered;
                lapDetails.Add(lapDetail);
            }

            // The track is anchored at 0 m at the span start, and each lap then adds its end
            // distance.
            actualDistanceTrack.Add(startTime, 0);

            DateTime lastTime = startTime;
            float lastDistanceMeters = 0;
            foreach (LapDetailInfo lapDetail in lapDetails)
            {
                // Each lap end becomes a track point at its cumulative end distance.
                actualDistanceTrack.Add(lapDetail.EndTime, lapDetail.EndDistanceMeters);

                // Uses actual distance track time, in case we snapped to a transition or something.
                DateTime currentTime = actualDistanceTrack.EntryDateTime(actualDistanceTrack[actualDistanceTrack.Count - 1]);

                // Determine what time pauses fit in this range of time so we can distribute the speed properly.
                double totalNonMovingTimeSeconds = 0;
                // Local series of only the pauses inside this lap. It is separate from the
                // nonMovingTimes field, which stays empty on this path.
                IValueRangeSeries<System.DateTime> nonMovingTimes = new ValueRangeSeries<System.DateTime>();
                foreach (IValueRange<System.DateTime> timerPause in activity.TimerPauses)
                {
                    // The scan stops at the first pause that starts after this lap, which relies
                    // on ascending order. Each pause is clipped to the lap's interval, and clipped
                    // pieces of zero length are dropped.
                    if (timerPause.Lower > currentTime) break;
                    DateTime lower = DateTimeRangeSeries.Latest(timerPause.Lower, lastTime);
                    DateTime upper = DateTimeRangeSeries.Earliest(timerPause.Upper, currentTime);
                    if (lower < upper)
                    {
                        nonMovingTimes.Add(new ValueRange<System.DateTime>(lower, upper));
                        totalNonMovingTimeSeconds += (upper - lower).TotalSeconds;
                    }
                }

                // Project speed during the time this lap was active.
                if (totalNonMovingTimeSeconds > 0)
                {
                    // Speed uses only the lap's unpaused seconds, and each pause then gets a flat
                    // pair of points. Example: 0 to 1000 m over 10:00 to 10:10 with a pause from
                    // 10:04 to 10:06 gives 480 s and about 2.083 m/s. That places 500 m at both
                    // 10:04 and 10:06.
                    double totalConsideredTimeSeconds = (currentTime - lastTime).TotalSeconds - totalNonMovingTimeSeconds;
                    if (totalConsideredTimeSeconds > 0)
                    {
                        double metersPerSecond = (lapDetail.EndDistanceMeters - lastDistanceMeters) / totalConsideredTimeSeconds;
                        DateTime distanceTrackTime = lastTime;
                        double timeTotal = 0;
                        // timeTotal adds only the gaps between pauses, so the distance at each
                        // pause start reflects moving time alone.
                        foreach (IValueRange<System.DateTime> timerPause in nonMovingTimes)
                        {
                            timeTotal += (timerPause.Lower - distanceTrackTime).TotalSeconds;
                            float distanceMeters = (float)(lastDistanceMeters + (metersPerSecond * timeTotal));
                            actualDistanceTrack.Add(timerPause.Lower, distanceMeters);
                            actualDistanceTrack.Add(timerPause.Upper, distanceMeters);
                            distanceTrackTime = timerPause.Upper;
                        }
                    }
                }

                // The next lap's pauses are clipped from this lap's end time and start from its
                // end distance.
                lastTime = currentTime;
                lastDistanceMeters = lapDetail.EndDistanceMeters;
            }

            // Reads the last entry of the track, which always has at least the anchor point here.
            double lastEnteredDistanceMeters = 0;
            double lastEnteredElapsedSeconds = 0;
            if (actualDistanceTrack.Count > 0)
            {
                lastEnteredDistanceMeters = actualDistanceTrack[actualDistanceTrack.Count - 1].Value;
                lastEnteredElapsedSeconds = actualDistanceTrack[actualDistanceTrack.Count - 1].ElapsedSeconds;
            }

            // Example: the track ends at 4990 m at 1500 s against 5000 m and 1500 s entered. Since
            // 4990 < 5010, a point is added at start + 1500 s with 5000 m. Nothing is added only
            // when the track is at least 10 m and 2 s beyond both entered figures.
            if (lastEnteredDistanceMeters < activity.TotalDistanceMetersEntered + 10 ||
                lastEnteredElapsedSeconds < activity.TotalTimeEntered.TotalSeconds + 2)
            {
                // Too little distance added, add some more...
                float addDistance = (float)Math.Max(lastEnteredDistanceMeters, activity.TotalDistanceMetersEntered);
                lastEnteredElapsedSeconds = Math.Max(lastEnteredElapsedSeconds, activity.TotalTimeEntered.TotalSeconds);
                // The extra point's time is counted from the distance track's start when it has
                // points, and from the activity start otherwise.
                DateTime addTime = activity.StartTime;
                if (actualDistanceTrack.Count > 0)
                {
                    addTime = actualDistanceTrack.StartTime;
                }
                addTime = addTime.AddSeconds(lastEnteredElapsedSeconds);

                actualDistanceTrack.Add(addTime, addDistance);
            }

            // The moving track is a point-by-point copy, since this path detects no stops.
            foreach (ITimeValueEntry<float> distanceEntry in actualDistanceTrack)
            {
                movingDistanceTrack.Add(actualDistanceTrack.EntryDateTime(distanceEntry), distanceEntry.Value);
            }

            // Both totals take the final cumulative value, so moving distance and non-paused
            // distance are equal here.
            totalDistanceNonPaused = movingDistanceTrack[movingDistanceTrack.Count - 1].Value;
            totalDistanceMoving = totalDistanceNonPaused;

            // Moving and paused time come from the distance track's own span. The call after this
            // adds any track time outside that span.
            DateTime distanceTrackStartTime = movingDistanceTrack.StartTime;
            DateTime distanceTrackEndTime = distanceTrackStartTime.AddSeconds(movingDistanceTrack.TotalElapsedSeconds);
            totalTimeMoving = DateTimeRangeSeries.TimeNotPaused(distanceTrackStartTime, distanceTrackEndTime, activity.TimerPauses);
            totalTimePaused = DateTimeRangeSeries.TimePaused(distanceTrackStartTime, distanceTrackEndTime, activity.TimerPauses);

            // Just in case the actual track was earlier or later than the distance track time...
            AddTrackTimeOusideDistanceTrack();

            movingDistanceTrack.Capacity = movingDistanceTrack.Count;
        }
        /// End Summary Information.


        /// <summary>
        /// Calculate the speed track.  We can't calculate speed reliably without having
        /// the distance track so we depend on it.  Calculate the fastest and slowest speed
        /// at the same time as the speed track.
        /// </summary>
        private INumericTimeDataSeries smoothedSpeedTrack;
        /// <summary>
        /// Windowed speed at every moving-track point, also tracking the fastest and slowest
        /// values. The result is stored as the smoothed speed track.
        /// </summary>
        private void CalculateSmoothedSpeedTrack()
        {
            if (smoothedSpeedTrack != null) return;

            smoothedSpeedTrack = new NumericTimeDataSeries2();
            NumericTimeDataSeries2 rawSpeedTrack = new NumericTimeDataSeries2();

            // The property getter runs CalculateDistanceTrack, and the movingDistanceTrack field
            // is read directly after that. At least two points are needed, otherwise the track is
            // empty and fastest and slowest keep their earlier values.
            if (MovingDistanceMetersTrack != null && MovingDistanceMetersTrack.Count > 1)
            {
                // Stops and pauses both count as excluded time when stopped distance is left out.
                // With IncludeStopped, only timer pauses are excluded.
                IValueRangeSeries<System.DateTime> pauses = NonMovingTimes;

                // The sentinels let Math.Max and Math.Min adopt the first speed. They are turned
                // back into NaN below if no speed was produced.
                fastestSpeed = double.MinValue;
                slowestSpeed = double.MaxValue;
                // Half-width of the speed window in seconds. A value of 0 means the neighbouring
                // points are used instead of a fixed window.
                double minimumSpan = options.SpeedSmoothingSeconds;
                for (int c = 0; c < movingDistanceTrack.Count; c++)
                {
                    ITimeValueEntry<float> current = movingDistanceTrack[c];
                    DateTime currentTime = movingDistanceTrack.EntryDateTime(current);

                    float speedMps = float.NaN;

                    // No GPS or distance track means the moving track was built from laps. Speed
                    // is then taken per segment, as the distance gained over the unpaused seconds
                    // between consecutive points. Segments with no gain or no time give no entry.
                    if (!HasDistanceData)
                    {
                        if (c > 0)
                        {
                            ITimeValueEntry<float> previous = movingDistanceTrack[c - 1];
                            double distanceMeters = current.Value - previous.Value;
                            TimeSpan elapsed = DateTimeRangeSeries.TimeNotPaused(movingDistanceTrack.EntryDateTime(previous), currentTime, pauses);
                            if (distanceMeters > 0 && elapsed.TotalSeconds > 0)
                            {
                                speedMps = (float)(distanceMeters / elapsed.TotalSeconds);
                                // The first segment's speed is also placed at the track start, so
                                // the series covers point 0. Example: 0 m at 0 s and 150 m at 60 s
                                // give 2.5 m/s at both 0 s and 60 s.
                                if (c == 1)
                                {
                                    rawSpeedTrack.Add(movingDistanceTrack.StartTime, speedMps);
                                }
                            }
                        }
                    }
                    else
                    {
                        DateTime startTime, endTime;
                        // Window example: a span of 5 s around 10:00:30 runs from 10:00:25 to
                        // 10:00:35. With span 0 the window runs from the previous point to the
                        // next, clamped at the track ends.
                        if (minimumSpan == 0)
                        {
                            startTime = movingDistanceTrack.EntryDateTime(movingDistanceTrack[Math.Max(0, c - 1)]);
                            endTime = movingDistanceTrack.EntryDateTime(movingDistanceTrack[Math.Min(movingDistanceTrack.Count - 1, c + 1)]);
                        }
                        else
                        {
                            startTime = currentTime.AddSeconds(-minimumSpan);
                            endTime = currentTime.AddSeconds(minimumSpan);
                        }
                        speedMps = MetersPerSecond(startTime, endTime, pauses, minimumSpan);
                    }

                    if (!float.IsNaN(speedMps))
                    {
                        rawSpeedTrack.Add(currentTime, speedMps);
                        // The extremes come from the windowed raw values. No further smoothing is
                        // applied, and the smoothed track returned is this same raw series.
                        fastestSpeed = Math.Max(fastestSpeed, rawSpeedTrack[rawSpeedTrack.Count - 1].Value);
                        slowestSpeed = Math.Min(slowestSpeed, rawSpeedTrack[rawSpeedTrack.Count - 1].Value);
                    }
                }
                if (fastestSpeed == double.MinValue)
                {
                    fastestSpeed = double.NaN;
                }
                if (slowestSpeed == double.MaxValue)
                {
                    slowestSpeed = double.NaN;
                }
            }

            rawSpeedTrack.Capacity = rawSpeedTrack.Count;
            smoothedSpeedTrack = rawSpeedTrack;
        }
        /// <summary>
        /// Average speed across [startTime, endTime]. The window is clamped to the moving track,
        /// its unpaused seconds are counted, and the interpolated distance difference is divided by
        /// them. NaN marks a window with no time or one rejected as too short.
        /// </summary>
        private float MetersPerSecond(DateTime startTime, DateTime endTime, IValueRangeSeries<DateTime> pauses, double minimumSpan)
        {
            if (startTime < movingDistanceTrack.StartTime) startTime = movingDistanceTrack.StartTime;
            DateTime max = movingDistanceTrack.StartTime.AddSeconds(movingDistanceTrack[movingDistanceTrack.Count - 1].ElapsedSeconds);
            if (endTime > max) endTime = max;

            double actualElapsedSeconds = DateTimeRangeSeries.TimeNotPaused(startTime, endTime, pauses).TotalSeconds;
            if (actualElapsedSeconds > 0)
            {
                // A window is kept if it holds more than minimumSpan unpaused seconds or lies
                // within twice the span of either track end. Example with a 5 s span at 300 s of a
                // 600 s track: if pauses leave 3 s of the window, it gives NaN and no entry.
                if (actualElapsedSeconds > minimumSpan || (startTime < movingDistanceTrack.StartTime.AddSeconds(minimumSpan * 2.0) || endTime > max.AddSeconds(-minimumSpan * 2.0)))
                {
                    float startDistance = movingDistanceTrack.GetInterpolatedValue(startTime).Value;
                    float endDistance = movingDistanceTrack.GetInterpolatedValue(endTime).Value;
                    return (float)((endDistance - startDistance) / actualElapsedSeconds);
                }
            }

            return float.NaN;
        }


        /// <summary>
        /// Calculate the elevation track, and all summary information about elevation.
        /// Start with the raw track.
        /// </summary>
        private INumericTimeDataSeries smoothedElevationTrack;
        /// <summary>
        /// Builds the elevation series and its summary once.
        /// </summary>
        private void CalculateSmoothedElevationTrack()
        {
            if (smoothedElevationTrack != null) return;

            smoothedElevationTrack = new NumericTimeDataSeries2();
            NumericTimeDataSeries2 rawElevationTrack = new NumericTimeDataSeries2();
            // GPS elevations take precedence over a separate elevation track. Points with NaN
            // elevation are left out, so they neither pull the line nor count in the summary.
            if (activity.GPSRoute != null)
            {
                foreach (ITimeValueEntry<IGPSPoint> current in activity.GPSRoute)
                {
                    // If we have an empty elevation entry in our GPS track, ignore it in our elevation track.
                    // Let our code that find the closest point in GPS track ignore this point instead.
                    if (!float.IsNaN(current.Value.ElevationMeters))
                    {
                        rawElevationTrack.Add(activity.GPSRoute.EntryDateTime(current), current.Value.ElevationMeters);
                    }
                }
            }
            else if (activity.ElevationMetersTrack != null)
            {
                foreach (ITimeValueEntry<float> current in activity.ElevationMetersTrack)
                {
                    if (!float.IsNaN(current.Value))
                    {
                        rawElevationTrack.Add(activity.ElevationMetersTrack.EntryDateTime(current), current.Value);
                    }
                }
            }
            rawElevationTrack.Capacity = rawElevationTrack.Count;
            smoothedElevationTrack = rawElevationTrack;

            // Smoothing replaces the raw series only when positive seconds are configured. The
            // timeDifference and averageDistance outputs are not used.
            if (options.ElevationSmoothingSeconds > 0)
            {
                float timeDifference;
                float averageDistance;
                smoothedElevationTrack = NumericTimeDataSeries.Smooth(smoothedElevationTrack, options.ElevationSmoothingSeconds, out timeDifference, out averageDistance);
            }
            float startValue, endValue;
            // Lowest, highest and average elevation exclude NonMovingTimes. The start and end
            // values from that call are discarded, and the starting and ending elevation are
            // simply the first and last smoothed points.
            if (smoothedElevationTrack.Count > 0)
            {
                NumericTimeDataSeries.MinMaxAvgRange(smoothedElevationTrack, smoothedElevationTrack.StartTime, smoothedElevationTrack.StartTime.AddSeconds(smoothedElevationTrack[smoothedElevationTrack.Count - 1].ElapsedSeconds), NonMovingTimes, float.NaN, out startValue, out endValue, out lowestElevation, out highestElevation, out averageElevation);
                startingElevation = smoothedElevationTrack[0].Value;
                endingElevation = smoothedElevationTrack[smoothedElevationTrack.Count - 1].Value;
            }
        }

        /// <summary>
        /// Calculate the grade track.  This depends on the elevation track and the distance track.
        /// </summary>
        private INumericTimeDataSeries smoothedGradeTrack;
        /// <summary>
        /// Grade is rise over distance between two times around each elevation point, with distance
        /// read from the moving distance track. A flat distance during a stop therefore gives no
        /// grade there.
        /// </summary>
        private void CalculateSmoothedGradeTrack()
        {
            if (smoothedGradeTrack != null) return;

            smoothedGradeTrack = new NumericTimeDataSeries2();
            NumericTimeDataSeries2 rawGradeTrack = new NumericTimeDataSeries2();

            // Needs at least one distance point and two elevation points. Otherwise the grade
            // track stays empty and the grade figures keep their earlier values.
            if (MovingDistanceMetersTrack != null && MovingDistanceMetersTrack.Count > 0 && SmoothedElevationTrack != null && SmoothedElevationTrack.Count > 1)
            {
                DateTime distanceMax = movingDistanceTrack.StartTime.AddSeconds(movingDistanceTrack[movingDistanceTrack.Count - 1].ElapsedSeconds);
                DateTime elevationMax = smoothedElevationTrack.StartTime.AddSeconds(smoothedElevationTrack[smoothedElevationTrack.Count - 1].ElapsedSeconds);
                IValueRangeSeries<System.DateTime> pauses = NonMovingTimes;

                // Reset to NaN so that the first grade kept becomes both the minimum and the
                // maximum.
                minimumGrade = float.NaN;
                maximumGrade = float.NaN;
                averageGrade = float.NaN;
                double averageGradeTotal = 0;
                double averageGradeWeightedTotal = 0;

                for (int i = 0; i < smoothedElevationTrack.Count; i++)
                {
                    ITimeValueEntry<float> current = smoothedElevationTrack[i];
                    DateTime currentTime = smoothedElevationTrack.EntryDateTime(current);
                    double offset = 0;
                    if (options.ElevationSmoothingSeconds > 0)
                    {
                        // Example: 30 s of elevation smoothing gives an offset of 5 + 10 = 15 s on
                        // each side. Without smoothing, the neighbouring elevation points set the
                        // window.
                        offset = 5 + (options.ElevationSmoothingSeconds / 3.0);
                    }
                    DateTime before;
                    DateTime after;
                    if (offset == 0)
                    {
                        before = smoothedElevationTrack.EntryDateTime(smoothedElevationTrack[Math.Max(0, i - 1)]);
                        after = smoothedElevationTrack.EntryDateTime(smoothedElevationTrack[Math.Min(smoothedElevationTrack.Count - 1, i + 1)]);
                    }
                    else
                    {
                        before = currentTime.AddSeconds(-offset);
                        after = currentTime.AddSeconds(offset);
                    }
                    // The window is clamped into both the distance span and the elevation span, so
                    // interpolation never reaches outside either track.
                    if (before < movingDistanceTrack.StartTime)
                    {
                        before = movingDistanceTrack.StartTime;
                    }
                    if (after > distanceMax)
                    {
                        after = distanceMax;
                    }
                    if (before < smoothedElevationTrack.StartTime)
                    {
                        before = smoothedElevationTrack.StartTime;
                    }
                    if (after > elevationMax)
                    {
                        after = elevationMax;
                    }

                    if (before < after)
                    {
                        ITimeValueEntry<float> distanceBefore = movingDistanceTrack.GetInterpolatedValue(before);
                        ITimeValueEntry<float> distanceAfter = movingDistanceTrack.GetInterpolatedValue(after);

                        ITimeValueEntry<float> elevationBefore = smoothedElevationTrack.GetInterpolatedValue(before);
                        ITimeValueEntry<float> elevationAfter = smoothedElevationTrack.GetInterpolatedValue(after);

                        if (distanceBefore != null && distanceAfter != null && elevationBefore != null && elevationAfter != null)
                        {
                            float elapsedMeters = distanceAfter.Value - distanceBefore.Value;
                            // Windows covering less than 1.5 m of distance are skipped, which
                            // keeps divisors near zero out of the grade.
                            if (elapsedMeters >= 1.5)
                            {
                                float elevationChange = elevationAfter.Value - elevationBefore.Value;
                                // Grade is a fraction: 3 m of rise over 100 m gives 0.03.
                                double grade = elevationChange / elapsedMeters;
                                rawGradeTrack.Add(smoothedElevationTrack.EntryDateTime(current), (float)grade);
                                if (float.IsNaN(minimumGrade) || grade < minimumGrade)
                                {
                                    minimumGrade = (float)grade;
                                }
                                if (float.IsNaN(maximumGrade) || grade > maximumGrade)
                                {
                                    maximumGrade = (float)grade;
                                }

                                // The average is weighted by window length. Example: 0.02 over a
                                // 30 s window and 0.05 over 10 s give (0.6 + 0.5) / 40 = 0.0275.
                                double spanSeconds = (after - before).TotalSeconds;
                                averageGradeWeightedTotal += spanSeconds;
                                averageGradeTotal += (grade * spanSeconds);
                            }
                        }
                    }
                }
                if (averageGradeWeightedTotal > 0)
                {
                    averageGrade = (float)(averageGradeTotal / averageGradeWeightedTotal);
                }
            }

            smoothedGradeTrack = rawGradeTrack;
        }

        /// <summary>
        /// Speed Zones
        /// </summary>
        private IDictionary<IZoneCategory, ZoneCategoryInfo> speedZoneInfo = new Dictionary<IZoneCategory, ZoneCategoryInfo>();
        /// <summary>
        /// One ZoneCategoryInfo per zone category, built on first request from the smoothed speed
        /// track and reused on later calls.
        /// </summary>
        private void CalculateSpeedZoneInfo(IZoneCategory category)
        {
            if (!speedZoneInfo.ContainsKey(category))
            {
                speedZoneInfo.Add(category, ZoneCategoryInfo.Calculate(this, category, SmoothedSpeedTrack, 1));
            }
        }

        /// <summary>
        /// Climb Zones.
        /// </summary>
        private IDictionary<IZoneCategory, ZoneCategoryInfo> climbZoneInfo = new Dictionary<IZoneCategory, ZoneCategoryInfo>();
        /// <summary>
        /// Besides the zone info, sums elevation change by zone sign. Zones whose Low is above 0
        /// count as ascent and zones whose High is below 0 as descent. A zone spanning 0, say Low
        /// −1 and High 1, adds to neither. The pair is stored as [ascend, descend] under the same
        /// category.
        /// </summary>
        private void CalculateClimbZoneInfo(IZoneCategory category)
        {
            if (!climbZoneInfo.ContainsKey(category))
            {
                ZoneCategoryInfo info = ZoneCategoryInfo.Calculate(this, category, SmoothedGradeTrack, 100);
                climbZoneInfo.Add(category, info);

                double ascend = 0;
                double descend = 0;
                foreach (ZoneInfo zone in info.Zones)
                {
                    if (zone.Zone.Low > 0)
                    {
                        ascend += zone.ElevationChangeMeters;
                    }
                    else
                    {
                        if (zone.Zone.High < 0)
                        {
                            descend += zone.ElevationChangeMeters;
                        }
                    }
                }
                ascendDescendInfo.Add(category, new double[] { ascend, descend });
            }
        }

        /// <summary>
        /// Grade and elevation summaries stay NaN until their track calculation runs and finds
        /// enough data.
        /// </summary>
        private float minimumGrade = float.NaN;
        private float maximumGrade = float.NaN;
        private float averageGrade = float.NaN;
        private float startingElevation = float.NaN;
        private float endingElevation = float.NaN;
        private float lowestElevation = float.NaN;
        private float highestElevation = float.NaN;
        private float averageElevation = float.NaN;
        private IDictionary<IZoneCategory, double[]> ascendDescendInfo = new Dictionary<IZoneCategory, double[]>();

        private double fastestSpeed = double.NaN;
        private double slowestSpeed = double.NaN;
        /// <summary>
        /// Distance over the chosen duration, both following the same option flags. Example: 10000
        /// m in 3000 s gives 3.33 m/s, and zero time gives NaN.
        /// </summary>
        public double AverageSpeedMetersPerSecond
        {
            get
            {
                lock (this)
                {
                    TimeSpan use = Time;
                    if (use.TotalSeconds > 0)
                    {
                        return DistanceMeters / use.TotalSeconds;
                    }
                    return double.NaN;
                }
            }
        }
        /// <summary>
        /// Both stay NaN when the moving track has fewer than two points or no window produced a
        /// speed.
        /// </summary>
        public double FastestSpeedMetersPerSecond { get { lock (this) { CalculateSmoothedSpeedTrack(); return fastestSpeed; } } }
        public double SlowestSpeedMetersPerSeconds { get { lock (this) { CalculateSmoothedSpeedTrack(); return slowestSpeed; } } }
        /// <summary>
        /// The category serves as the dictionary key, so repeated queries for it return the cached
        /// result.
        /// </summary>
        public ZoneCategoryInfo SpeedZoneInfo(IZoneCategory category) { lock (this) { CalculateSpeedZoneInfo(category); return speedZoneInfo[category]; } }

        public INumericTimeDataSeries SmoothedSpeedTrack { get { lock (this) { CalculateSmoothedSpeedTrack(); return smoothedSpeedTrack; } } }
        public INumericTimeDataSeries SmoothedElevationTrack { get { lock (this) { CalculateSmoothedElevationTrack(); return smoothedElevationTrack; } } }
        public INumericTimeDataSeries SmoothedGradeTrack { get { lock (this) { CalculateSmoothedGradeTrack(); return smoothedGradeTrack; } } }
        public ZoneCategoryInfo ClimbZoneInfo(IZoneCategory category) { lock (this) { CalculateClimbZoneInfo(category); return climbZoneInfo[category]; } }
        /// <summary>
        /// Entered ascent is used when UseEnteredData is set or there is neither a GPS route nor an
        /// elevation track, with NaN turned into 0. Otherwise the value is the ascent sum from this
        /// category's climb zones, so different categories can give different totals.
        /// </summary>
        public double TotalAscendingMeters(IZoneCategory category) { lock (this) { if (activity.UseEnteredData || !HasElevationTrackData) { if (!float.IsNaN(activity.TotalAscendMetersEntered)) return activity.TotalAscendMetersEntered; else return 0; } CalculateClimbZoneInfo(category); return ascendDescendInfo[category][0]; } }
        public double TotalDescendingMeters(IZoneCategory category) { lock (this) { if (activity.UseEnteredData || !HasElevationTrackData) { if (!float.IsNaN(activity.TotalDescendMetersEntered)) return activity.TotalDescendMetersEntered; else return 0; } CalculateClimbZoneInfo(category); return ascendDescendInfo[category][1]; } }
        public float AverageGrade { get { lock (this) { CalculateSmoothedGradeTrack(); return averageGrade; } } }
        public float MaximumGrade { get { lock (this) { CalculateSmoothedGradeTrack(); return maximumGrade; } } }


        /// <summary>
        /// Heart Rate Summary
        /// </summary>
        private INumericTimeDataSeries smoothedHeartRateTrack;
        private float minimumHeartRate = float.NaN;
        private float maximumHeartRate = float.NaN;
        private float averageHeartRate = float.NaN;
        /// <summary>
        /// Uses the smoothed series when HeartRateSmoothingSeconds is positive. Otherwise
        /// SmoothedHeartRateTrack returns the activity's own HeartRatePerMinuteTrack object.
        /// Minimum, maximum and average then exclude NonMovingTimes.
        /// </summary>
        private void CalculateSmoothedHeartRateTrack()
        {
            if (smoothedHeartRateTrack != null) return;
            smoothedHeartRateTrack = new NumericTimeDataSeries2();

            if (activity.HeartRatePerMinuteTrack != null && activity.HeartRatePerMinuteTrack.Count > 0)
            {
                if (options.HeartRateSmoothingSeconds > 0)
                {
                    float timeDifference;
                    float averageDistance;
                    smoothedHeartRateTrack = NumericTimeDataSeries.Smooth(activity.HeartRatePerMinuteTrack, options.HeartRateSmoothingSeconds, out timeDifference, out averageDistance);
                }
                else
                {
                    if (activity.HeartRatePerMinuteTrack != null && activity.HeartRatePerMinuteTrack.Count > 0)
                    {
                        smoothedHeartRateTrack = activity.HeartRatePerMinuteTrack;
                    }
                }
                if (smoothedHeartRateTrack.Count > 0)
                {
                    float startValue;
                    float endValue;
                    NumericTimeDataSeries.MinMaxAvgRange(smoothedHeartRateTrack, smoothedHeartRateTrack.StartTime, smoothedHeartRateTrack.StartTime.AddSeconds(smoothedHeartRateTrack[smoothedHeartRateTrack.Count - 1].ElapsedSeconds), NonMovingTimes, float.NaN, out startValue, out endValue, out minimumHeartRate, out maximumHeartRate, out averageHeartRate);
                }
            }
        }
        /// <summary>
        /// Heart Rate Zones
        /// </summary>
        private IDictionary<IZoneCategory, ZoneCategoryInfo> heartRateZoneInfo = new Dictionary<IZoneCategory, ZoneCategoryInfo>();
        private void CalculateHeartRateZoneInfo(IZoneCategory category)
        {
            if (!heartRateZoneInfo.ContainsKey(category))
            {
                heartRateZoneInfo.Add(category, ZoneCategoryInfo.Calculate(this, category, SmoothedHeartRateTrack, 1));
            }
        }

        /// <summary>
        /// Entered figures apply when UseEnteredData is set or the heart rate track is null or
        /// empty. Otherwise the value comes from the track summary.
        /// </summary>
        public float AverageHeartRate { get { lock (this) { if (activity.UseEnteredData || activity.HeartRatePerMinuteTrack == null || activity.HeartRatePerMinuteTrack.Count == 0) return activity.AverageHeartRatePerMinuteEntered; CalculateSmoothedHeartRateTrack(); return averageHeartRate; } } }
        public float MaximumHeartRate { get { lock (this) { if (activity.UseEnteredData || activity.HeartRatePerMinuteTrack == null || activity.HeartRatePerMinuteTrack.Count == 0) return activity.MaximumHeartRatePerMinuteEntered; CalculateSmoothedHeartRateTrack(); return maximumHeartRate; } } }
        public INumericTimeDataSeries SmoothedHeartRateTrack { get { lock (this) { CalculateSmoothedHeartRateTrack(); return smoothedHeartRateTrack; } } }
        public ZoneCategoryInfo HeartRateZoneInfo(IZoneCategory category) { lock (this) { CalculateHeartRateZoneInfo(category); return heartRateZoneInfo[category]; } }


        /// <summary>
        /// Cadence Summary
        /// </summary>
        private INumericTimeDataSeries smoothedCadenceTrack;
        private float minimumCadence = float.NaN;
        private float maximumCadence = float.NaN;
        private float averageCadence = float.NaN;
        /// <summary>
        /// Same pattern as heart rate, but CadenceSmoothingSeconds picks smoothing and a cutoff can
        /// take part in the summary.
        /// </summary>
        private void CalculateSmoothedCadenceTrack()
        {
            if (smoothedCadenceTrack != null) return;
            smoothedCadenceTrack = new NumericTimeDataSeries2();

            if (activity.CadencePerMinuteTrack != null && activity.CadencePerMinuteTrack.Count > 0)
            {
                if (options.CadenceSmoothingSeconds > 0)
                {
                    float timeDifference;
                    float averageDistance;
                    smoothedCadenceTrack = NumericTimeDataSeries.Smooth(activity.CadencePerMinuteTrack, options.CadenceSmoothingSeconds, out timeDifference, out averageDistance);
                }
                else
                {
                    if (activity.CadencePerMinuteTrack != null && activity.CadencePerMinuteTrack.Count > 0)
                    {
                        smoothedCadenceTrack = activity.CadencePerMinuteTrack;
                    }
                }
                if (smoothedCadenceTrack.Count > 0)
                {
                    // A cutoff is passed only when CadenceCutoff is positive. Otherwise NaN is
                    // passed, the same value used for heart rate and elevation.
                    float cutoff = float.NaN;
                    if (options.CadenceCutoff > 0)
                    {
                        cutoff = options.CadenceCutoff;
                    }
                    float startValue, endValue;
                    NumericTimeDataSeries.MinMaxAvgRange(smoothedCadenceTrack, smoothedCadenceTrack.StartTime, smoothedCadenceTrack.StartTime.AddSeconds(smoothedCadenceTrack[smoothedCadenceTrack.Count - 1].ElapsedSeconds), NonMovingTimes, cutoff, out startValue, out endValue, out minimumCadence, out maximumCadence, out averageCadence);
                }
            }
        }
        /// <summary>
        /// Cadence Zones
        /// </summary>
        private IDictionary<IZoneCategory, ZoneCategoryInfo> cadenceZoneInfo = new Dictionary<IZoneCategory, ZoneCategoryInfo>();
        private void CalculateCadenceZoneInfo(IZoneCategory category)
        {
            if (!cadenceZoneInfo.ContainsKey(category))
            {
                cadenceZoneInfo.Add(category, ZoneCategoryInfo.Calculate(this, category, SmoothedCadenceTrack, 1));
            }
        }

        public float AverageCadence { get { lock (this) { if (activity.UseEnteredData || activity.CadencePerMinuteTrack == null || activity.CadencePerMinuteTrack.Count == 0) return activity.AverageCadencePerMinuteEntered; CalculateSmoothedCadenceTrack(); return averageCadence; } } }
        public float MaximumCadence { get { lock (this) { if (activity.UseEnteredData || activity.CadencePerMinuteTrack == null || activity.CadencePerMinuteTrack.Count == 0) return activity.MaximumCadencePerMinuteEntered; CalculateSmoothedCadenceTrack(); return maximumCadence; } } }
        public INumericTimeDataSeries SmoothedCadenceTrack { get { lock (this) { CalculateSmoothedCadenceTrack(); return smoothedCadenceTrack; } } }
        public ZoneCategoryInfo CadenceZoneInfo(IZoneCategory category) { lock (this) { CalculateCadenceZoneInfo(category); return cadenceZoneInfo[category]; } }


        /// <summary>
        /// Power Summary
        /// </summary>
        private INumericTimeDataSeries smoothedPowerTrack;
        private float minimumPower = float.NaN;
        private float maximumPower = float.NaN;
        private float averagePower = float.NaN;
        /// <summary>
        /// Same pattern as cadence, using PowerSmoothingSeconds and PowerCutoff.
        /// </summary>
        private void CalculateSmoothedPowerTrack()
        {
            if (smoothedPowerTrack != null) return;

            smoothedPowerTrack = new NumericTimeDataSeries2();
            if (activity.PowerWattsTrack != null && activity.PowerWattsTrack.Count > 0)
            {
                if (options.PowerSmoothingSeconds > 0)
                {
                    float timeDifference;
                    float averageDistance;
                    smoothedPowerTrack = NumericTimeDataSeries.Smooth(activity.PowerWattsTrack, options.PowerSmoothingSeconds, out timeDifference, out averageDistance);
                }
                else
                {
                    if (activity.PowerWattsTrack != null && activity.PowerWattsTrack.Count > 0)
                    {
                        smoothedPowerTrack = activity.PowerWattsTrack;
                    }
                }
                if (smoothedPowerTrack.Count > 0)
                {
                    float cutoff = float.NaN;
                    if (options.PowerCutoff > 0)
                    {
                        cutoff = options.PowerCutoff;
                    }
                    float startValue, endValue;
                    NumericTimeDataSeries.MinMaxAvgRange(smoothedPowerTrack, smoothedPowerTrack.StartTime, smoothedPowerTrack.StartTime.AddSeconds(smoothedPowerTrack[smoothedPowerTrack.Count - 1].ElapsedSeconds), NonMovingTimes, cutoff, out startValue, out endValue, out minimumPower, out maximumPower, out averagePower);
                }
            }
        }
        /// <summary>
        /// Power Zones
        /// </summary>
        private IDictionary<IZoneCategory, ZoneCategoryInfo> powerZoneInfo = new Dictionary<IZoneCategory, ZoneCategoryInfo>();
        private void CalculatePowerZoneInfo(IZoneCategory category)
        {
            if (!powerZoneInfo.ContainsKey(category))
            {
                powerZoneInfo.Add(category, ZoneCategoryInfo.Calculate(this, category, SmoothedPowerTrack, 1));
            }
        }

        public float AveragePower { get { lock (this) { if (activity.UseEnteredData || activity.PowerWattsTrack == null || activity.PowerWattsTrack.Count == 0) return activity.AveragePowerWattsEntered; CalculateSmoothedPowerTrack(); return averagePower; } } }
        public float MaximumPower { get { lock (this) { if (activity.UseEnteredData || activity.PowerWattsTrack == null || activity.PowerWattsTrack.Count == 0) return activity.MaximumPowerWattsEntered; CalculateSmoothedPowerTrack(); return maximumPower; } } }
        public INumericTimeDataSeries SmoothedPowerTrack { get { lock (this) { CalculateSmoothedPowerTrack(); return smoothedPowerTrack; } } }
        public ZoneCategoryInfo PowerZoneInfo(IZoneCategory category) { lock (this) { CalculatePowerZoneInfo(category); return powerZoneInfo[category]; } }

        /// <summary>
        /// True when any of the twelve series scanned by CalculateTrackEarliestLatest has a point.
        /// Time uses it to fall back to the entered duration.
        /// </summary>
        public bool HasAnyTrackData
        {
            get
            {
                lock (this)
                {
                    return
                        (activity.GPSRoute != null && activity.GPSRoute.Count > 0) ||
                        (activity.ElevationMetersTrack != null && activity.ElevationMetersTrack.Count > 0) ||
                        (activity.DistanceMetersTrack != null && activity.DistanceMetersTrack.Count > 0) ||
                        (activity.HeartRatePerMinuteTrack != null && activity.HeartRatePerMinuteTrack.Count > 0) ||
                        (activity.CadencePerMinuteTrack != null && activity.CadencePerMinuteTrack.Count > 0) ||
                        (activity.PowerWattsTrack != null && activity.PowerWattsTrack.Count > 0) ||
                        (activity.TemperatureCelsiusTrack != null && activity.TemperatureCelsiusTrack.Count > 0) ||
                        (activity.VerticalOscillationMillimetersTrack != null && activity.VerticalOscillationMillimetersTrack.Count > 0) ||
                        (activity.GroundContactTimeMillisecondsTrack != null && activity.GroundContactTimeMillisecondsTrack.Count > 0) ||
                        (activity.LeftPowerPercentTrack != null && activity.LeftPowerPercentTrack.Count > 0) ||
                        (activity.TotalHemoglobinConcentrationTrack != null && activity.TotalHemoglobinConcentrationTrack.Count > 0) ||
                        (activity.SaturatedHemoglobinPercentTrack != null && activity.SaturatedHemoglobinPercentTrack.Count > 0);
                }
            }
        }
        /// <summary>
        /// True when the GPS route or the distance track has points. Speed and lap statistics use
        /// it to choose between recorded-track and built-track handling, and DistanceMeters uses it
        /// to fall back to entered distance. Pool lengths can still force the built track while
        /// this is true.
        /// </summary>
        public bool HasDistanceData
        {
            get
            {
                lock (this)
                {
                    return
                        (activity.GPSRoute != null && activity.GPSRoute.Count > 0) ||
                        (activity.DistanceMetersTrack != null && activity.DistanceMetersTrack.Count > 0);
                }
            }
        }
        /// <summary>
        /// Decides whether ascent and descent come from the tracks or from the entered totals.
        /// </summary>
        public bool HasElevationTrackData
        {
            get
            {
                lock (this)
                {
                    return (activity.GPSRoute != null && activity.GPSRoute.Count > 0) ||
                            (activity.ElevationMetersTrack != null && activity.ElevationMetersTrack.Count > 0);
                }
            }
        }

        /// <summary>
        /// Lap Information
        /// </summary>
        private IList<LapDetailInfo> recordedLapDetailInfo = null;

        /// <summary>
        /// Rest and active totals are filled by CalculateRestActiveLapTotals when recorded laps are
        /// first built.
        /// </summary>
        private LapDetailInfo activeLapsTotalDetail = null;
        private LapDetailInfo restLapsTotalDetail = null;
        private LapDetailInfo allActivityLapDetail = null;

        private IList<LapDetailInfo> customDistanceLapDetailInfo = null;

        public IList<LapDetailInfo> RecordedLapDetailInfo
        {
            get
            {
                lock (this)
                {
                    CalculateRecordedLapDetailInfo();
                    return recordedLapDetailInfo;
                }
            }
        }
        public LapDetailInfo RestLapsTotalDetail
        {
            get
            {
                lock (this)
                {
                    CalculateRecordedLapDetailInfo();
                    return restLapsTotalDetail;
                }
            }
        }
        public LapDetailInfo ActiveLapsTotalDetail
        {
            get
            {
                lock (this)
                {
                    CalculateRecordedLapDetailInfo();
                    return activeLapsTotalDetail;
                }
            }
        }
        /// <summary>
        /// Summary statistics for entire activity to compare against lap laps details.
        /// </summary>
        public LapDetailInfo AllActivityLapDetail
        {
            get
            {
                lock (this)
                {
                    // Built once from whole-activity figures, so it reflects the options and data
                    // at first access.
                    if (allActivityLapDetail == null)
                    {
                        allActivityLapDetail = new LapDetailInfo();
                        allActivityLapDetail.StartTime = activity.StartTime;
                        allActivityLapDetail.EndTime = EndTime;
                        allActivityLapDetail.LapElapsed = Time;
                        allActivityLapDetail.LapDistanceMeters = (float)DistanceMeters;
                        // Each Count check calls the smoothed-track getter. That runs the
                        // calculation, which fills the minimum fields read right after.
                        if (SmoothedElevationTrack.Count > 0)
                        {
                            allActivityLapDetail.ElevationChangeMeters = SmoothedElevationTrack[SmoothedElevationTrack.Count - 1].Value - SmoothedElevationTrack[0].Value;
                        }
                        if (SmoothedHeartRateTrack.Count > 0)
                        {
                            allActivityLapDetail.StartingHeartRatePerMinute = SmoothedHeartRateTrack[0].Value;
                            allActivityLapDetail.EndingHeartRatePerMinute = SmoothedHeartRateTrack[SmoothedHeartRateTrack.Count - 1].Value;
                            allActivityLapDetail.MinimumHeartRatePerMinute = minimumHeartRate;
                            // The minimum comes from the field the heart-rate calculation filled.
                            // Maximum and average come from the public properties, which give the
                            // entered values instead when UseEnteredData is set.
                            allActivityLapDetail.MaximumHeartRatePerMinute = MaximumHeartRate;
                            allActivityLapDetail.AverageHeartRatePerMinute = AverageHeartRate;
                        }
                        if (SmoothedCadenceTrack.Count > 0)
                        {
                            allActivityLapDetail.MinimumCadencePerMinute = minimumCadence;
                            allActivityLapDetail.MaximumCadencePerMinute = MaximumCadence;
                            allActivityLapDetail.AverageCadencePerMinute = AverageCadence;
                        }
                        if (SmoothedPowerTrack.Count > 0)
                        {
                            allActivityLapDetail.MinimumPowerWatts = minimumPower;
                            allActivityLapDetail.MaximumPowerWatts = MaximumPower;
                            allActivityLapDetail.AveragePowerWatts = AveragePower;
                        }
                        // Collects every pool length from every lap, in lap order.
                        foreach (ILapInfo lapInfo in activity.Laps)
                        {
                            foreach (IPoolLengthInfo poolLength in lapInfo.PoolLengths)
                            {
                                allActivityLapDetail.PoolLengths.Add(poolLength);
                            }
                        }
                    }
                    return allActivityLapDetail;
                }
            }
        }

        /// <summary>
        /// Calculate lap information for crossing the custom distance markers configured on the activity.
        /// The lap end time is interpolated along the distance track where the marker distance is reached.
        /// </summary>
        public IList<LapDetailInfo> CustomDistanceLapDetailInfo
        {
            get
            {
                lock (this)
                {
                    CalculateCustomDistanceLapDetailInfo();
                    return customDistanceLapDetailInfo;
                }
            }
        }
        /// <summary>
        /// Recorded laps and custom-distance laps have their own caches. Any other kind is built
        /// from type.DistanceMeters through DistanceLapDetailInfo.
        /// </summary>
        public IList<LapDetailInfo> LapDetailInfo(ActivityLapsType type)
        {
            lock (this)
            {
                switch (type.Kind)
                {
                    // Quick special case, use lap details on activity.
                    case ActivityLapsType.LapKind.RecordedLaps:
                        return RecordedLapDetailInfo;
                    // Custom distance lap information.
                    case ActivityLapsType.LapKind.CustomDistance:
                        return CustomDistanceLapDetailInfo;
                    default:
                        return DistanceLapDetailInfo(type.DistanceMeters);
                }
            }
        }

        /// <summary>
        /// Single-entry cache, so only the most recent lap distance is kept and switching between
        /// two distances rebuilds each time.
        /// </summary>
        private double distanceLapMeters = double.NaN;
        private IList<LapDetailInfo> distanceLapDetailInfo = null;

        /// <summary>
        /// Calculate lap information for each multiple of the specified distance in meters.  This is used to show a project
        /// of possible lap information based on distance if the user doesn't specify that they want actual laps shown.
        /// </summary>
        public IList<LapDetailInfo> DistanceLapDetailInfo(double lapDistanceMeters)
        {
            lock (this)
            {
                CalculateDistanceLapDetailInfo(lapDistanceMeters);
                return distanceLapDetailInfo;
            }
        }

        /// <summary>
        /// Walks the moving track, looking for the times when cumulative distance reaches each
        /// multiple of distanceLapMeters. Each crossing ends a lap that starts at the previous
        /// lap's end. Distances of zero or less produce an empty list.
        /// </summary>
        private void CalculateDistanceLapDetailInfo(double distanceLapMeters)
        {
            if (this.distanceLapMeters == distanceLapMeters && distanceLapDetailInfo != null)
            {
                return;
            }

            this.distanceLapMeters = distanceLapMeters;
            distanceLapDetailInfo = new List<LapDetailInfo>();

            if (MovingDistanceMetersTrack != null && MovingDistanceMetersTrack.Count > 0 && distanceLapMeters > 0)
            {
                DateTime start = movingDistanceTrack.StartTime;
                LapDetailInfo priorLapInfo = null;

                double currentDistance = distanceLapMeters;
                int currentIndex = 0;
                while (currentIndex < movingDistanceTrack.Count)
                {
                    DateTime lapEnd = DateTime.MinValue;
                    // On an exact hit, the lap ends at this point and the walk moves on.
                    if (movingDistanceTrack[currentIndex].Value == currentDistance)
                    {
                        lapEnd = movingDistanceTrack.StartTime.AddSeconds(movingDistanceTrack[currentIndex].ElapsedSeconds);
                        currentIndex++;
                    }
                    else
                    {
                        // When a point is past the target, the end time is interpolated inside the
                        // segment from the previous point. The index stays put, so a further
                        // target inside the same segment is found next. Example: 900 m at 100 s
                        // and 1100 m at 120 s with a 1000 m target give multiple 0.5 and 110 s.
                        if (currentIndex > 0 && movingDistanceTrack[currentIndex].Value > currentDistance)
                        {
                            double lapDistance = movingDistanceTrack[currentIndex].Value - movingDistanceTrack[currentIndex - 1].Value;
                            if (lapDistance > 0)
                            {
                                double multiple = (currentDistance - movingDistanceTrack[currentIndex - 1].Value) / lapDistance;
                                double prevElapsed = movingDistanceTrack[currentIndex - 1].ElapsedSeconds;
                                double elapsed = movingDistanceTrack[currentIndex].ElapsedSeconds;
                                double snappedElapsed = prevElapsed + (multiple * (elapsed - prevElapsed));
                                lapEnd = movingDistanceTrack.StartTime.AddSeconds(snappedElapsed);
                            }
                            else
                            {
                                // If the previous point is not below this one, no crossing can be
                                // interpolated, so the walk moves on.
                                currentIndex++;
                            }
                        }
                        else
                        {
                            currentIndex++;
                        }
                    }
                    if (lapEnd != DateTime.MinValue)
                    {
                        // A lap starts where the previous kept lap ended, in both time and
                        // distance.
                        DateTime lapStart = priorLapInfo != null ? priorLapInfo.EndTime : start;
                        float priorDistanceMeters = priorLapInfo != null ? priorLapInfo.StartDistanceMeters + priorLapInfo.LapDistanceMeters : 0;
                        float lapDistanceMeters = (float)Math.Max(0, currentDistance - priorDistanceMeters);
                        TimeSpan lapDuration = lapEnd - lapStart;
                        // Laps shorter than 10 m that also last 1 s or less are dropped. The next
                        // lap still starts at the last kept lap, so a dropped span is folded into
                        // it.
                        if (lapDistanceMeters >= 10f || lapDuration.TotalSeconds > 1)
                        {
                            LapDetailInfo lapDetail = new LapDetailInfo();
                            lapDetail.EndTime = lapEnd;
                            lapDetail.StartTime = lapStart;
                            if (priorLapInfo != null)
                            {
                                lapDetail.StartDistanceMeters = priorDistanceMeters;
                                lapDetail.PriorLap = priorLapInfo;
                            }
                            lapDetail.LapDistanceMeters = lapDistanceMeters;
                            distanceLapDetailInfo.Add(lapDetail);
                            priorLapInfo = lapDetail;
                        }
                        // The target moves on whether or not the lap was kept.
                        currentDistance += distanceLapMeters;
                    }
                }

                // Adds the trailing partial lap and fills in the statistics for all laps.
                CalculateDistanceLapSummaryStatistics(distanceLapDetailInfo);
            }
        }

        /// <summary>
        /// Adds a final lap from the last lap end to the end of the moving track when the track
        /// goes further. Example: 5000 m laps on a track ending at 12300 m give laps ending at 5000
        /// m and 10000 m, then a 2300 m lap up to the track end.
        /// </summary>
        private void CalculateDistanceLapSummaryStatistics(IList<LapDetailInfo> laps)
        {
            // Find leading stats from last recorded distance on track to end of activity.
            LapDetailInfo lastLap = null;
            if (laps.Count > 0)
            {
                lastLap = laps[laps.Count - 1];
            }
            DateTime startTime = movingDistanceTrack.StartTime;
            float lastMeters = 0;
            if (lastLap != null)
            {
                lastMeters = lastLap.StartDistanceMeters + lastLap.LapDistanceMeters;
            }
            if (movingDistanceTrack[movingDistanceTrack.Count - 1].Value > lastMeters)
            {
                DateTime lapStart = lastLap != null ? lastLap.EndTime : startTime;
                DateTime lapEnd = movingDistanceTrack.StartTime.AddSeconds(movingDistanceTrack[movingDistanceTrack.Count - 1].ElapsedSeconds);
                TimeSpan lapDuration = lapEnd - lapStart;
                float priorDistanceMeters = lastLap != null ? lastLap.StartDistanceMeters + lastLap.LapDistanceMeters : 0;
                float lapDistanceMeters = (float)Math.Max(0, movingDistanceTrack[movingDistanceTrack.Count - 1].Value - priorDistanceMeters);
                // The same 10 m or over-1 s rule as the distance laps decides whether this
                // trailing lap is kept.
                if (lapDistanceMeters >= 10f || lapDuration.TotalSeconds > 1)
                {
                    LapDetailInfo lapDetail = new LapDetailInfo();
                    lapDetail.EndTime = lapEnd;
                    lapDetail.StartTime = lapStart;
                    if (lastLap != null)
                    {
                        lapDetail.StartDistanceMeters = lastLap.StartDistanceMeters + lastLap.LapDistanceMeters;
                        lapDetail.PriorLap = lastLap;
                    }
                    // Distance is measured from the new lap's start distance, which is 0 when
                    // there was no earlier lap.
                    lapDetail.LapDistanceMeters = (float)Math.Max(0, movingDistanceTrack[movingDistanceTrack.Count - 1].Value - lapDetail.StartDistanceMeters);
                    laps.Add(lapDetail);
                }
            }

            // Elapsed times are recomputed from the lap times here, since generated laps have none
            // set.
            CalculateLapSummaryStatistics(laps, true);
        }

        /// <summary>
        /// Recorded laps keep the elapsed times already set from the lap records. The distance
        /// track is built first because the statistics read movingDistanceTrack.
        /// </summary>
        private void CalculateRecordedLapSummaryStatistics(IList<LapDetailInfo> laps)
        {
            CalculateDistanceTrack();

            CalculateLapSummaryStatistics(laps, false);

            CalculateRestActiveLapTotals(laps);
        }

        /// <summary>
        /// Splits laps into rest and active groups. Each group's totals hold the earliest start,
        /// latest end, summed elapsed time, distance and elevation change, NaN-aware minimum and
        /// maximum values, and time-weighted averages.
        /// </summary>
        private void CalculateRestActiveLapTotals(IList<LapDetailInfo> laps)
        {
            TimeSpan totalLapTime = System.TimeSpan.Zero;
            LapAverages allRestLaps = new LapAverages();
            LapAverages allActiveLaps = new LapAverages();

            restLapsTotalDetail = new LapDetailInfo();
            activeLapsTotalDetail = new LapDetailInfo();

            IList<IPoolLengthInfo> restPoolLengths = new List<IPoolLengthInfo>();
            IList<IPoolLengthInfo> activePoolLengths = new List<IPoolLengthInfo>();

            foreach (LapDetailInfo lapDetail in laps)
            {
                // The lap's Rest flag picks both the averaging bucket and the totals object it
                // updates.
                LapAverages lapList = lapDetail.Rest ? allRestLaps : allActiveLaps;
                LapDetailInfo totalsInfo = lapDetail.Rest ? restLapsTotalDetail : activeLapsTotalDetail;
                totalsInfo.Rest = lapDetail.Rest;
                if (totalsInfo.StartTime == DateTime.MinValue || totalsInfo.StartTime > lapDetail.StartTime)
                {
                    totalsInfo.StartTime = lapDetail.StartTime;
                }
                if (totalsInfo.EndTime == DateTime.MinValue || totalsInfo.EndTime < lapDetail.EndTime)
                {
                    totalsInfo.EndTime = lapDetail.EndTime;
                }
                // Elapsed time, distance and elevation change add up directly across the laps in
                // the group.
                totalsInfo.LapElapsed = totalsInfo.LapElapsed.Add(lapDetail.LapElapsed);
                totalsInfo.LapDistanceMeters += lapDetail.LapDistanceMeters;
                totalsInfo.ElevationChangeMeters += lapDetail.ElevationChangeMeters;
                // Averages are collected time-weighted, and NaN lap values are skipped.
                lapList.HeartRate.Add(lapDetail.LapElapsed, lapDetail.AverageHeartRatePerMinute);
                totalsInfo.MinimumHeartRatePerMinute = SafeMinimum(totalsInfo.MinimumHeartRatePerMinute, lapDetail.MinimumHeartRatePerMinute);
                totalsInfo.MaximumHeartRatePerMinute = SafeMaximum(totalsInfo.MaximumHeartRatePerMinute, lapDetail.MaximumHeartRatePerMinute);
                lapList.Cadence.Add(lapDetail.LapElapsed, lapDetail.AverageCadencePerMinute);
                totalsInfo.MinimumCadencePerMinute = SafeMinimum(totalsInfo.MinimumCadencePerMinute, lapDetail.MinimumCadencePerMinute);
                totalsInfo.MaximumCadencePerMinute = SafeMaximum(totalsInfo.MaximumCadencePerMinute, lapDetail.MaximumCadencePerMinute);
                lapList.Power.Add(lapDetail.LapElapsed, lapDetail.AveragePowerWatts);
                totalsInfo.MinimumPowerWatts = SafeMinimum(totalsInfo.MinimumPowerWatts, lapDetail.MinimumPowerWatts);
                totalsInfo.MaximumPowerWatts = SafeMaximum(totalsInfo.MaximumPowerWatts, lapDetail.MaximumPowerWatts);
                // totalLapTime sums rest and active laps together, and both groups compare against
                // this same total in GetAverage.
                totalLapTime = totalLapTime.Add(lapDetail.LapElapsed);
                if (lapDetail.Rest)
                {
                    foreach (IPoolLengthInfo poolLength in lapDetail.PoolLengths)
                    {
                        restPoolLengths.Add(poolLength);
                    }
                }
                else
                {
                    foreach (IPoolLengthInfo poolLength in lapDetail.PoolLengths)
                    {
                        activePoolLengths.Add(poolLength);
                    }
                }
            }

            // Example: active laps of 300 s at 150 and 300 s at 160 plus a 300 s rest lap give an
            // active average of 155. With no rest laps, active time equals the total, so the
            // activity average is used instead.
            allRestLaps.SetAverages(totalLapTime, this, restLapsTotalDetail);
            allActiveLaps.SetAverages(totalLapTime, this, activeLapsTotalDetail);

            restLapsTotalDetail.PoolLengths = restPoolLengths;
            activeLapsTotalDetail.PoolLengths = activePoolLengths;
        }

        /// <summary>
        /// Holds time-weighted heart rate, cadence and power sums for one lap group.
        /// </summary>
        private class LapAverages
        {
            public TimeValueTotal HeartRate = new TimeValueTotal();
            public TimeValueTotal Cadence = new TimeValueTotal();
            public TimeValueTotal Power = new TimeValueTotal();
            public void SetAverages(TimeSpan lapTotalTime, ActivityInfo activityInfo, LapDetailInfo lapInfo)
            {
                lapInfo.AverageHeartRatePerMinute = HeartRate.GetAverage(lapTotalTime, activityInfo.AverageHeartRate);
                lapInfo.AverageCadencePerMinute = Cadence.GetAverage(lapTotalTime, activityInfo.AverageCadence);
                lapInfo.AveragePowerWatts = Power.GetAverage(lapTotalTime, activityInfo.AveragePower);
            }
        }
        /// <summary>
        /// Running sum of value × seconds and of the seconds that had a value.
        /// </summary>
        private class TimeValueTotal
        {
            /// <summary>
            /// NaN values add neither time nor value, so they do not dilute the average.
            /// </summary>
            public void Add(TimeSpan lapTime, float lapValue)
            {
                if (!float.IsNaN(lapValue))
                {
                    time = time.Add(lapTime);
                    value += lapValue * lapTime.TotalSeconds;
                }
            }
            public TimeSpan TotalTime
            {
                get { return time; }
            }
            public float GetAverage(TimeSpan lapTotalTime, float activityAverage)
            {
                // When the laps with a value cover exactly the whole lap time, the activity-wide
                // average is returned instead of the lap-weighted one. The comparison is an exact
                // equality on double seconds.
                if (time.TotalSeconds == lapTotalTime.TotalSeconds)
                {
                    return activityAverage;
                }
                if (time.TotalSeconds > 0)
                {
                    return (float)(value / time.TotalSeconds);
                }
                return float.NaN;
            }
            private TimeSpan time = TimeSpan.Zero;
            private double value = 0;
        }

        /// <summary>
        /// NaN-aware minimum. Example: (NaN, 140) gives 140, and (120, NaN) gives 120.
        /// </summary>
        private static float SafeMinimum(float minA, float minB)
        {
            if (!float.IsNaN(minB) && (float.IsNaN(minA) || minA > minB))
            {
                return minB;
            }
            return minA;
        }
        /// <summary>
        /// NaN-aware maximum, mirroring SafeMinimum.
        /// </summary>
        private static float SafeMaximum(float maxA, float maxB)
        {
            if (!float.IsNaN(maxB) && (float.IsNaN(maxA) || maxA < maxB))
            {
                return maxB;
            }
            return maxA;
        }
        /// <summary>
        /// Chains the start distance from the previous lap, then fills a NaN lap distance as a
        /// share of totalDistanceMeters in proportion to elapsed time.
        /// </summary>
        private static void AdjustEmptyLapDetailLapDistance(LapDetailInfo lapDetail, float totalDistanceMeters, TimeSpan totalTime)
        {
            if (lapDetail.PriorLap != null)
            {
                lapDetail.StartDistanceMeters = lapDetail.PriorLap.EndDistanceMeters;
            }
            if (float.IsNaN(lapDetail.LapDistanceMeters))
            {
                if (totalDistanceMeters > 0 && totalTime.TotalSeconds > 0)
                {
                    // Example: 5000 m over 1500 s, with a lap ending at 600 s elapsed, gives an
                    // end distance of 2000 m. Starting at 800 m, the lap is 1200 m.
                    double progressionForLap = lapDetail.EndElapsed.TotalSeconds / totalTime.TotalSeconds;
                    double endDistance = totalDistanceMeters * progressionForLap;
                    if (endDistance >= lapDetail.StartDistanceMeters)
                    {
                        lapDetail.LapDistanceMeters = (float)Math.Max(0, endDistance - lapDetail.StartDistanceMeters);
                    }
                }
                // When there is no distance or time to share, or the end falls before the start,
                // the lap gets 0 m.
                if (float.IsNaN(lapDetail.LapDistanceMeters))
                {
                    lapDetail.LapDistanceMeters = 0;
                }
            }
        }

        /// <summary>
        /// Fills per-lap distance, elevation change, heart rate, cadence and power over each lap's
        /// time range, leaving out non-moving time. It can also reset elapsed times from the lap
        /// bounds.
        /// </summary>
        private void CalculateLapSummaryStatistics(IList<LapDetailInfo> laps, bool setLapElapsedInfo)
        {
            if (laps.Count == 0) return;
            // Pauses here include detected stops unless IncludeStopped is set, so lap elapsed
            // times and averages leave the stops out.
            IValueRangeSeries<System.DateTime> pauses = NonMovingTimes;
            // Elapsed offsets are measured from the first lap's start.
            DateTime activityStart = laps[0].StartTime;
            // The smoothed tracks are computed first because the loop reads their fields directly.
            CalculateSmoothedElevationTrack();
            CalculateSmoothedHeartRateTrack();
            CalculateSmoothedCadenceTrack();
            CalculateSmoothedPowerTrack();

            // Determine how we're going to calculate missing distance.
            float totalDistanceMeters = activity.TotalDistanceMetersEntered;
            // Same rule as the entered-data path: one lap with its own distance means missing lap
            // distances become 0 instead of a share.
            foreach (LapDetailInfo lapDetail in laps)
            {
                if (!float.IsNaN(lapDetail.LapDistanceMeters))
                {
                    // Once a manual distance is specified on a lap, the whole activity is manual distance based.
                    totalDistanceMeters = 0;
                }
            }

            foreach (LapDetailInfo lapDetail in laps)
            {
                if (setLapElapsedInfo)
                {
                    lapDetail.StartElapsed = DateTimeRangeSeries.TimeNotPaused(activityStart, lapDetail.StartTime, pauses);
                    lapDetail.LapElapsed = DateTimeRangeSeries.TimeNotPaused(lapDetail.StartTime, lapDetail.EndTime, pauses);
                }
                // Start distance chains from the previous lap's end, so distances filled earlier
                // in this loop carry forward.
                if (lapDetail.PriorLap != null)
                {
                    lapDetail.StartDistanceMeters = lapDetail.PriorLap.EndDistanceMeters;
                }
                // A missing lap distance comes from the moving track at the lap end minus the lap
                // start. Recorded lap distances are left as they are.
                if (HasDistanceData)
                {
                    if (float.IsNaN(lapDetail.LapDistanceMeters))
                    {
                        double endDistance = NumericTimeDataSeries.ValueAtTime(lapDetail.EndTime, movingDistanceTrack);
                        lapDetail.LapDistanceMeters = (float)Math.Max(0, endDistance - lapDetail.StartDistanceMeters);
                    }
                }
                else
                {
                    // Without distance data the lap's share follows elapsed time, with Time as the
                    // total.
                    AdjustEmptyLapDetailLapDistance(lapDetail, totalDistanceMeters, Time);
                }
                // Elevation change is the end elevation minus the start elevation inside the lap,
                // and is set only when both are known.
                if (smoothedElevationTrack != null && smoothedElevationTrack.Count > 0)
                {
                    float startElevation = float.NaN;
                    float endElevation = float.NaN;
                    float lowest = float.NaN;
                    float highest = float.NaN;
                    float average = float.NaN;
                    NumericTimeDataSeries.MinMaxAvgRange(smoothedElevationTrack, lapDetail.StartTime, lapDetail.EndTime, pauses, float.NaN, out startElevation, out endElevation, out lowest, out highest, out average);
                    if (!float.IsNaN(startElevation) && !float.IsNaN(endElevation))
                    {
                        lapDetail.ElevationChangeMeters = endElevation - startElevation;
                    }
                }
                if (smoothedHeartRateTrack != null && smoothedHeartRateTrack.Count > 0)
                {
                    float startRate = float.NaN;
                    float endRate = float.NaN;
                    float min = float.NaN;
                    float max = float.NaN;
                    float avg = float.NaN;
                    NumericTimeDataSeries.MinMaxAvgRange(smoothedHeartRateTrack, lapDetail.StartTime, lapDetail.EndTime, pauses, float.NaN, out startRate, out endRate, out min, out max, out avg);
                    // Only non-NaN results overwrite, so a recorded lap average heart rate
                    // survives when the track gives nothing for that range.
                    if (!float.IsNaN(startRate))
                    {
                        lapDetail.StartingHeartRatePerMinute = startRate;
                    }
                    if (!float.IsNaN(endRate))
                    {
                        lapDetail.EndingHeartRatePerMinute = endRate;
                    }
                    if (!float.IsNaN(min))
                    {
                        lapDetail.MinimumHeartRatePerMinute = min;
                    }
                    if (!float.IsNaN(max))
                    {
                        lapDetail.MaximumHeartRatePerMinute = max;
                    }
                    if (!float.IsNaN(avg))
                    {
                        lapDetail.AverageHeartRatePerMinute = avg;
                    }
                }
                // Cadence and power use their cutoffs and set only the minimum, maximum and
                // average.
                if (smoothedCadenceTrack != null && smoothedCadenceTrack.Count > 0)
                {
                    float cutoff = float.NaN;
                    if (options.CadenceCutoff > 0)
                    {
                        cutoff = options.CadenceCutoff;
                    }
                    float startRate = float.NaN;
                    float endRate = float.NaN;
                    float min = float.NaN;
                    float max = float.NaN;
                    float avg = float.NaN;
                    NumericTimeDataSeries.MinMaxAvgRange(smoothedCadenceTrack, lapDetail.StartTime, lapDetail.EndTime, pauses, cutoff, out startRate, out endRate, out min, out max, out avg);
                    if (!float.IsNaN(min))
                    {
                        lapDetail.MinimumCadencePerMinute = min;
                    }
                    if (!float.IsNaN(max))
                    {
                        lapDetail.MaximumCadencePerMinute = max;
                    }
                    if (!float.IsNaN(avg))
                    {
                        lapDetail.AverageCadencePerMinute = avg;
                    }
                }
                if (smoothedPowerTrack != null && smoothedPowerTrack.Count > 0)
                {
                    float cutoff = float.NaN;
                    if (options.PowerCutoff > 0)
                    {
                        cutoff = options.PowerCutoff;
                    }
                    float startRate = float.NaN;
                    float endRate = float.NaN;
                    float min = float.NaN;
                    float max = float.NaN;
                    float avg = float.NaN;
                    NumericTimeDataSeries.MinMaxAvgRange(smoothedPowerTrack, lapDetail.StartTime, lapDetail.EndTime, pauses, cutoff, out startRate, out endRate, out min, out max, out avg);
                    if (!float.IsNaN(min))
                    {
                        lapDetail.MinimumPowerWatts = min;
                    }
                    if (!float.IsNaN(max))
                    {
                        lapDetail.MaximumPowerWatts = max;
                    }
                    if (!float.IsNaN(avg))
                    {
                        lapDetail.AveragePowerWatts = avg;
                    }
                }
            }
        }

        /// <summary>
        /// DistanceMarkersMeters are treated as cumulative distances along the moving track. Each
        /// marker reached ends a lap, and the trailing lap plus the statistics are added at the
        /// end.
        /// </summary>
        private void CalculateCustomDistanceLapDetailInfo()
        {
            if (customDistanceLapDetailInfo != null)
            {
                return;
            }
            customDistanceLapDetailInfo = new List<LapDetailInfo>();

            if (MovingDistanceMetersTrack != null && MovingDistanceMetersTrack.Count > 0 && activity.DistanceMarkersMeters.Count > 0)
            {
                DateTime start = movingDistanceTrack.StartTime;
                LapDetailInfo priorLapInfo = null;

                // Example: markers at 400 m and 1000 m, with points at 0 s/0 m, 100 s/500 m and
                // 200 s/1100 m. The first marker is met at 80 s. The index is stepped back, point
                // 1 is checked again, and then 1000 m is met at 100 + 0.833 × 100 ≈ 183 s.
                for (int currentMarker = 0, currentIndex = 0; currentMarker < activity.DistanceMarkersMeters.Count && currentIndex < movingDistanceTrack.Count; currentIndex++)
                {
                    DateTime lapEnd = DateTime.MinValue;
                    // On an exact hit the lap ends at this point. The same point is checked again
                    // against the next marker.
                    if (movingDistanceTrack[currentIndex].Value == activity.DistanceMarkersMeters[currentMarker])
                    {
                        lapEnd = movingDistanceTrack.StartTime.AddSeconds(movingDistanceTrack[currentIndex].ElapsedSeconds);
                    }
                    else
                    {
                        // Interpolation is only possible with a previous point and a segment that
                        // gains distance. Otherwise the walk moves on to the next point.
                        if (currentIndex > 0 && movingDistanceTrack[currentIndex].Value > activity.DistanceMarkersMeters[currentMarker])
                        {
                            double lapDistance = movingDistanceTrack[currentIndex].Value - movingDistanceTrack[currentIndex - 1].Value;
                            if (lapDistance > 0)
                            {
                                double multiple = (activity.DistanceMarkersMeters[currentMarker] - movingDistanceTrack[currentIndex - 1].Value) / lapDistance;
                                double prevElapsed = movingDistanceTrack[currentIndex - 1].ElapsedSeconds;
                                double elapsed = movingDistanceTrack[currentIndex].ElapsedSeconds;
                                double snappedElapsed = prevElapsed + (multiple * (elapsed - prevElapsed));
                                lapEnd = movingDistanceTrack.StartTime.AddSeconds(snappedElapsed);
                            }
                        }
                    }
                    // Unlike fixed-distance laps, every marker crossing becomes a lap, however
                    // short.
                    if (lapEnd != DateTime.MinValue)
                    {
                        LapDetailInfo lapDetail = new LapDetailInfo();
                        lapDetail.EndTime = lapEnd;
                        if (priorLapInfo == null)
                        {
                            lapDetail.StartTime = start;
                        }
                        else
                        {
                            lapDetail.StartTime = priorLapInfo.EndTime;
                            lapDetail.StartDistanceMeters = priorLapInfo.StartDistanceMeters + priorLapInfo.LapDistanceMeters;
                            lapDetail.PriorLap = priorLapInfo;
                        }
                        float lapDistanceMeters = activity.DistanceMarkersMeters[currentMarker];
                        // Lap distance is the marker minus the previous lap's end, floored at 0.
                        lapDetail.LapDistanceMeters = Math.Max(0, lapDistanceMeters - lapDetail.StartDistanceMeters);
                        customDistanceLapDetailInfo.Add(lapDetail);
                        priorLapInfo = lapDetail;
                        currentMarker++;
                        currentIndex--; // the next marker may lie on the same segment
                    }
                }

                // Markers beyond the track end are never reached, and the trailing lap covers what
                // remains.
                CalculateDistanceLapSummaryStatistics(customDistanceLapDetailInfo);
            }
        }

        /// <summary>
        /// Builds recorded laps once, then fills their statistics and the rest and active totals.
        /// </summary>
        private void CalculateRecordedLapDetailInfo()
        {
            if (recordedLapDetailInfo != null)
            {
                return;
            }

            restLapsTotalDetail = new LapDetailInfo();
            activeLapsTotalDetail = new LapDetailInfo();

            recordedLapDetailInfo = BuildLapDetailInfoFromRecordedLaps();
            CalculateRecordedLapSummaryStatistics(recordedLapDetailInfo);
        }

        /// <summary>
        /// Copies each recorded lap into a LapDetailInfo, chaining laps through PriorLap,
        /// StartElapsed and StartDistanceMeters.
        /// </summary>
        private IList<LapDetailInfo> BuildLapDetailInfoFromRecordedLaps()
        {
            IList<LapDetailInfo> lapDetails = new List<LapDetailInfo>();
            if (activity.Laps.Count > 0)
            {
                LapDetailInfo priorLapDetail = null;
                float startMeters = 0;
                foreach (ILapInfo lapInfo in activity.Laps)
                {
                    LapDetailInfo lapDetail = new LapDetailInfo();
                    lapDetail.StartTime = lapInfo.StartTime;
                    lapDetail.LapElapsed = lapInfo.TotalTime;
                    // First estimate of EndTime: the lap start plus recorded TotalTime, stretched
                    // by any timer pauses in between. It is replaced below by the next lap's
                    // start.
                    lapDetail.EndTime = DateTimeRangeSeries.AddTimeAndPauses(lapInfo.StartTime, lapDetail.LapElapsed, activity.TimerPauses);

                    lapDetail.PriorLap = priorLapDetail;
                    // StartElapsed chains from the previous lap's EndElapsed.
                    lapDetail.StartElapsed = priorLapDetail != null ? priorLapDetail.EndElapsed : TimeSpan.Zero;

                    lapDetail.Rest = lapInfo.Rest;

                    lapDetail.StartDistanceMeters = startMeters;
                    lapDetail.LapDistanceMeters = lapInfo.TotalDistanceMeters;
                    if (!float.IsNaN(lapInfo.ElevationChangeMeters))
                    {
                        lapDetail.ElevationChangeMeters = lapInfo.ElevationChangeMeters;
                    }
                    if (!float.IsNaN(lapInfo.AverageHeartRatePerMinute))
                    {
                        lapDetail.AverageHeartRatePerMinute = lapInfo.AverageHeartRatePerMinute;
                    }

                    // Only lap distances that are set advance startMeters, so a NaN lap does not
                    // shift the start distances of later laps.
                    if (!float.IsNaN(lapDetail.LapDistanceMeters))
                    {
                        startMeters += lapDetail.LapDistanceMeters;
                    }
                    lapDetail.Notes = lapInfo.Notes;

                    foreach (IPoolLengthInfo poolLength in lapInfo.PoolLengths)
                    {
                        lapDetail.PoolLengths.Add(poolLength);
                    }

                    lapDetails.Add(lapDetail);
                    // Each lap ends where the next one begins, leaving no gaps between recorded
                    // laps.
                    if (priorLapDetail != null)
                    {
                        priorLapDetail.EndTime = lapDetail.StartTime;
                    }
                    priorLapDetail = lapDetail;
                }
                // The last lap is stretched to the activity EndTime when that is later.
                if (lapDetails.Count > 0)
                {
                    LapDetailInfo lastLapInfo = lapDetails[lapDetails.Count - 1];
                    if (EndTime > lastLapInfo.EndTime)
                    {
                        lastLapInfo.EndTime = EndTime;
                    }
                }
            }
            return lapDetails;
        }
    }
}
