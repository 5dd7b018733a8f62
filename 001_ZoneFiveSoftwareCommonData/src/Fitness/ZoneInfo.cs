using ZoneFiveSoftware.Common.Data.Algorithm;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    /// <summary>
    /// Stores summary information about a range of values as compared to zones used for categorization.  The lowest value
    /// in a zone is inclusive and the highest value is exclusive.
    /// </summary>
    public class ZoneInfo
    {
        private INamedLowHighZone zone;
        private ZoneInfo totalInfo;

        // Total time in all the zones should add up to the duration of the Activity (assuming we ignore calibration sections
        // that would create times where we didn't know what the zone value was at).
        private IValueRangeSeries<System.DateTime> times = new ValueRangeSeries<System.DateTime>();
        private System.TimeSpan totalTime = System.TimeSpan.Zero;

        // Total distance is SUM(end distance - start distance) for all the time spans in the zone.  So it should be similar to 
        // the activity total distance, but may be more if stop/start of an Activity occurred in a zone that crossed the 
        // stop/start boundaries (e.g. a 150-200 mile zone that allowed all Activity distances through 200 miles as part of
        // a multi-plan).
        private double totalDistance;

        private double elevationChangeMeters;

        private double averageHeartRate;
        private double maximumHeartRate;

        #region Constructors
        /// <summary>
        /// Passing null as the total makes this instance the total row.
        /// </summary>
        public ZoneInfo(INamedLowHighZone zone, ZoneInfo totalInfo)
        {
            this.zone = zone;
            if (totalInfo == null)
            {
                totalInfo = this;
            }
            this.totalInfo = totalInfo;
        }
        #endregion

        #region Properties
        public INamedLowHighZone Zone
        {
            get { return zone; }
        }
        public string Name
        {
            get { return zone.Name; }
        }

        public IValueRangeSeries<System.DateTime> Times
        {
            get { return times; }
        }
        public System.TimeSpan TotalTime
        {
            get { return totalTime; }
            internal set { totalTime = value; }
        }

        public double TotalDistanceMeters
        {
            get { return totalDistance; }
            internal set { totalDistance = value; }
        }
        public double ElevationChangeMeters
        {
            get { return elevationChangeMeters;}
            internal set { elevationChangeMeters = value; }
        }

        public double AverageHeartRate
        {
            get { return averageHeartRate; }
            internal set { averageHeartRate = value; }
        }
        public double MaximumHeartRate
        {
            get { return maximumHeartRate; }
            internal set { maximumHeartRate = value; }
        }

        /// <summary>
        /// Return the proportion of this zone's TotalTime with respect to the entire activity's total time (ignoring calibration parts).
        /// </summary>
        public double Percent
        {
            get
            {
                // Zero total time yields 0 instead of dividing by zero. The total's time grows as
                // each zone's CalculateTotals runs, so read Percent only after all zones are
                // calculated.
                if (totalInfo.TotalTime.TotalSeconds > 0.0)
                {
                    return TotalTime.TotalSeconds / totalInfo.TotalTime.TotalSeconds;
                }
                return 0.0;
            }
        }

        /// <summary>
        /// ZoneInfo for TOTAL row to compare with lower zones in this same ZoneCategory.
        /// </summary>
        public ZoneInfo TotalInfo
        {
            get { return totalInfo; }
        }
        #endregion

        /// <summary>
        /// Updates the current statistics (TotalTime, TotalDistance, heart rate) based
        /// on the other input parameter DataTracks over the current Times span(s).
        /// </summary>
        /// <param name="pauses">Pause-detected parts that should be removed from calculations.</param>
        /// <param name="movingDistanceTrack">Distance over the portions of the Activity that are moving.</param>
        /// <param name="smoothedHeartRateTrack">Heart rate over the entire Activity (will be used to calculate the
        /// time-weighted average over the Times spans).</param>
        internal void CalculateTotals(IValueRangeSeries<System.DateTime> pauses, INumericTimeDataSeries movingDistanceTrack, INumericTimeDataSeries smoothedHeartRateTrack)
        {
            // Only time and distance are reset here. Elevation and maximum heart rate keep what
            // was already accumulated, and totalInfo receives additions on every call.
            totalTime = System.TimeSpan.Zero;
            totalDistance = 0f;

            // The distance track must not be extrapolated past its last sample.
            System.DateTime lastDistanceTimeMax = System.DateTime.MinValue;
            // lastDistanceTimeMax stays at MinValue for an empty track. It is then not read,
            // because the distance step below checks Count as well.
            if ((movingDistanceTrack != null) && (movingDistanceTrack.Count > 0))
            {
                lastDistanceTimeMax = movingDistanceTrack.EntryDateTime(movingDistanceTrack[movingDistanceTrack.Count - 1]);
            }

            double tempTotalWeightedHeartRate = 0.0;
            double tempTotalWeight = 0.0;
            foreach (IValueRange<System.DateTime> timeRange in times)
            {
                // Ranges lying wholly inside pauses have zero moving time and contribute to no
                // statistic.
                System.TimeSpan value = DateTimeRangeSeries.TimeNotPaused(timeRange.Lower, timeRange.Upper, pauses);
                if (value.TotalSeconds > 0.0)
                {
                    totalTime += value;
                    if (movingDistanceTrack != null && movingDistanceTrack.Count > 0)
                    {
                        System.DateTime lowerTime = timeRange.Lower;
                        System.DateTime upperTime = timeRange.Upper;

                        // When we go past the last time in the distance track, or before the first
                        // time in the distance track, we don't want to keep extrapolating. This line fixes it on the
                        // low end of things, the lastDistanceTimeMax variable fixes it on the high end.
                        if (lowerTime < movingDistanceTrack.StartTime)
                        {
                            lowerTime = movingDistanceTrack.StartTime;
                        }
                        if (upperTime > lastDistanceTimeMax)
                        {
                            upperTime = lastDistanceTimeMax;
                        }

                        ITimeValueEntry<float> startValue = movingDistanceTrack.GetInterpolatedValue(lowerTime);
                        ITimeValueEntry<float> endValue = movingDistanceTrack.GetInterpolatedValue(upperTime);
                        // Only increases count. A null lookup or a flat or falling span adds no
                        // distance.
                        if (startValue != null && endValue != null && endValue.Value > startValue.Value)
                        {
                            totalDistance += (double)endValue.Value - (double)startValue.Value;
                        }
                    }

                    if (smoothedHeartRateTrack != null && smoothedHeartRateTrack.Count > 0)
                    {
                        float startRate, endRate, minRate, maxOfEntire, weightedAvg;
                        // NaN is passed as the no-data result, so the NaN checks below skip ranges
                        // without heart rate.
                        NumericTimeDataSeries.MinMaxAvgRange(smoothedHeartRateTrack, timeRange.Lower, timeRange.Upper, pauses, float.NaN, out startRate, out endRate, out minRate, out maxOfEntire, out weightedAvg);
                        if (!float.IsNaN(maxOfEntire))
                        {
                            // maximumHeartRate starts at 0 and only rises across ranges.
                            maximumHeartRate = System.Math.Max(maximumHeartRate, maxOfEntire);
                        }
                        if (!float.IsNaN(weightedAvg))
                        {
                            // Average with respect to time (not distance).
                            tempTotalWeightedHeartRate += weightedAvg * value.TotalSeconds;
                            // Weighting uses moving seconds, e.g. 140 bpm for 60 s and 160 bpm for
                            // 30 s give (8400 + 4800) / 90 ≈ 146.7.
                            tempTotalWeight += value.TotalSeconds;
                        }
                    }
                }
            }

            // Finish mathematical average calculation, if appropriate.
            if (tempTotalWeight > 0.0)
            {
                // If no range had heart rate data, the previous average (initially 0) is kept.
                averageHeartRate = tempTotalWeightedHeartRate / tempTotalWeight;
            }

            // Useful for the final row (which has the aggregate settings) and also to split the workout into parts so the
            // correct summaries can be associated with them.

            totalInfo.ElevationChangeMeters += ElevationChangeMeters;
            // The total row's time is the sum of the zone times, which is the denominator for
            // every zone's Percent.
            totalInfo.TotalDistanceMeters += TotalDistanceMeters;
            totalInfo.TotalTime += TotalTime;
        }
    }
}
