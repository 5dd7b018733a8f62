/*
 * Wraps a list of activities and works out, on demand, the GPS bounds of all their route points
 * and the combined, slowest and fastest average speeds. Each result is computed on its first read
 * and cached in a field, where a null bounds or a NaN speed marks the slot as empty. Any change
 * reported by the observable activity list clears every cached result, so the next read recomputes
 * from the current activities.
 */
using System;
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Data.GPS;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    public class ActivitiesCollection
    {
        public ActivitiesCollection()
        {
            activities.CollectionChanged += new NotifyCollectionChangedEventHandler<IActivity>(OnActivitiesCollectionChanged);
        }

        /// <summary>
        /// The handler is attached only after the initial items are added, so filling the list does
        /// not clear the caches, which are still empty at this point.
        /// </summary>
        public ActivitiesCollection(IEnumerable<IActivity> activityList)
        {
            foreach (IActivity activity in activityList)
                activities.Add(activity);
            activities.CollectionChanged += new NotifyCollectionChangedEventHandler<IActivity>(OnActivitiesCollectionChanged);
        }

        private void OnActivitiesCollectionChanged(object sender, NotifyCollectionChangedEventArgs<IActivity> e)
        {
            ClearCachedData();
        }

        /// <summary>
        /// Returns the underlying observable list itself, so edits made through it reach the change
        /// handler that clears the caches.
        /// </summary>
        public IList<IActivity> Activities
        {
            get { return activities; }
        }

        /// <summary>
        /// Calculate the bounds from the activities GPS data
        /// </summary>
        public IGPSBounds Bounds
        {
            get
            {
                CalculateBounds();
                return bounds;
            }
        }

        /// <summary>
        /// Calculate the average speed of the activities by dividing 
        /// the sum of the distances by the sum of the times.
        /// </summary>
        public float AverageMetersPerSecond
        {
            get
            {
                CalculateSpeeds();
                return averageMetersPerSecond;
            }
        }

        /// <summary>
        /// Calculate the minimum average speed of the activities by dividing
        /// the distance by the time for each activity and finding the smallest one.
        /// </summary>
        public float MinimumAverageMetersPerSecond
        {
            get
            {
                CalculateSpeeds();
                return minimumAverageMetersPerSecond;
            }
        }

        /// <summary>
        /// Calculate the maximum average speed of the activities by dividing
        /// the distance by the time for each activity and finding the largest one.
        /// </summary>
        public float MaximumAverageMetersPerSecond
        {
            get
            {
                CalculateSpeeds();
                return maximumAverageMetersPerSecond;
            }
        }

        private void ClearCachedData()
        {
            bounds = null;
            averageMetersPerSecond = float.NaN;
            minimumAverageMetersPerSecond = float.NaN;
            maximumAverageMetersPerSecond = float.NaN;
        }

        private void CalculateBounds()
        {
            if (bounds != null)
                return;
            List<IGPSLocation> gpsPts = new List<IGPSLocation>();
            foreach (IActivity activity in activities)
            {
                // Activities without a route add nothing, and the points of all other routes are
                // pooled into one list before the bounds are computed.
                if (activity.GPSRoute != null)
                {
                    foreach (ITimeValueEntry<IGPSPoint> point in activity.GPSRoute)
                        gpsPts.Add(point.Value);
                }
            }
            bounds = GPSBounds.FromGPSLocations(gpsPts);
        }

        private void CalculateSpeeds()
        {
            // Returns early only when all three speeds are cached, and otherwise recomputes all
            // three together in one pass.
            if (!float.IsNaN(averageMetersPerSecond) &&
                !float.IsNaN(minimumAverageMetersPerSecond) &&
                !float.IsNaN(maximumAverageMetersPerSecond))
                return;

            // Infinite seeds let the first qualifying speed win Math.Min and Math.Max.
            if (float.IsNaN(minimumAverageMetersPerSecond))
                minimumAverageMetersPerSecond = float.PositiveInfinity;
            if (float.IsNaN(maximumAverageMetersPerSecond))
                maximumAverageMetersPerSecond = float.NegativeInfinity;

            double totalDistance = 0;
            TimeSpan totalTime = TimeSpan.Zero;
            foreach (IActivity activity in activities)
            {
                ActivityInfo info = ActivityInfoCache.Instance.GetInfo(activity);
                // The negated test also skips a NaN distance, because NaN fails every comparison,
                // and activities with no time are skipped next, so there is no division by zero.
                // Example: 1000 m in 200 s (5 m/s) and 3000 m in 1000 s (3 m/s) give a minimum of
                // 3 and a maximum of 5.
                if (!(info.DistanceMeters > 0))
                    continue;
                if (info.Time.TotalSeconds <= 0)
                    continue;
                totalDistance += info.DistanceMeters;
                totalTime += info.Time;
                minimumAverageMetersPerSecond = (float)Math.Min(minimumAverageMetersPerSecond, info.DistanceMeters / info.Time.TotalSeconds);
                maximumAverageMetersPerSecond = (float)Math.Max(maximumAverageMetersPerSecond, info.DistanceMeters / info.Time.TotalSeconds);
            }

            // The overall average divides total distance by total time rather than averaging the
            // per-activity speeds, so the example gives 4000 m / 1200 s ≈ 3.33 m/s, not 4.
            if (totalTime.TotalSeconds > 0)
                averageMetersPerSecond = (float)(totalDistance / totalTime.TotalSeconds);
            else
                averageMetersPerSecond = float.NaN;

            // Unchanged infinities mean no activity qualified, so they are turned back into NaN,
            // all three speeds read as NaN, and the next read scans the activities again.
            if (float.IsPositiveInfinity(minimumAverageMetersPerSecond))
                minimumAverageMetersPerSecond = float.NaN;
            if (float.IsNegativeInfinity(maximumAverageMetersPerSecond))
                maximumAverageMetersPerSecond = float.NaN;
        }

        private GPSBounds bounds = null;
        private ObservableCollection<IActivity> activities = new ObservableCollection<IActivity>();

        /// <summary>
        /// NaN marks each speed as not yet computed, and CalculateSpeeds checks for it before
        /// scanning.
        /// </summary>
        private float averageMetersPerSecond = float.NaN;
        private float minimumAverageMetersPerSecond = float.NaN;
        private float maximumAverageMetersPerSecond = float.NaN;
    }
}
