using System;
using System.Collections.Generic;
using System.ComponentModel;
using ZoneFiveSoftware.Common.Data.Algorithm;
using ZoneFiveSoftware.Common.Properties;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    /// <summary>
    /// Stores categorization summary information about a range of values as compared to an IZoneCategory containing
    /// a collection of zones used for categorization. The ZoneCategoryInfo contains a collection of ZoneInfo 
    /// summaries with added information about the category and a 'Total' row at the end.  These are useful for passing
    /// information to a UI to display them on separate rows, but can be aggregated to get ZoneInfo stats about the
    /// entire activity (rather than just the values categorized into each zone) by following the last ZoneInfo to its
    /// TotalInfo property.
    /// </summary>
    public class ZoneCategoryInfo
    {
        private IZoneCategory category;

        /// <summary>
        /// Totals the time spent, distance travelled, and elevation change for each zone of the category. 
        /// </summary>
        public static ZoneCategoryInfo Calculate(ActivityInfo activityInfo, IZoneCategory category, INumericTimeDataSeries dataTrack, float factor)
        {
            ZoneCategoryInfo categoryInfo = new ZoneCategoryInfo(category);
            // A null total makes this ZoneInfo its own total; every zone below points at it so
            // CalculateTotals can sum into it.
            ZoneInfo totalInfo = new ZoneInfo(new TotalZone(), null);
            foreach (INamedLowHighZone zone in category.Zones)
            {
                // Zones keep category order. The total row is appended only when the track has
                // data, so an empty or one-sample track yields no total row.
                categoryInfo.Zones.Add(new ZoneInfo(zone, totalInfo));
            }

            // At least two samples are needed to form one time range.
            if (dataTrack != null && dataTrack.Count > 1)
            {
                // Each sample point in the dataTrack will create a time range from the current sample point to the
                // subsequent sample point (based on TimeDataSeries semantics where each sample point's value is treated
                // as constant until the next sample is encountered).
                ITimeValueEntry<float> previousValue = null;
                System.DateTime previousTime = System.DateTime.MinValue;
                
                // End time of resulting ranges will by definition always be greater or equal to than the
                // start/end time of the activity because dataTrack is a track of the activity and OK to
                // extrapolate for one sample point in all directions as TimeDataSeries assumes.
                foreach (ITimeValueEntry<float> value in dataTrack)
                {
                    System.DateTime currentTime = dataTrack.EntryDateTime(value);

                    if (previousValue != null)
                    {
                        // factor converts the track value into the units of the zone bounds before
                        // comparing.
                        float valueTimesFactor = value.Value * factor;
                        foreach (ZoneInfo zoneInfo in categoryInfo.Zones)
                        {
                            // Low is inclusive and High exclusive. A value outside every zone adds
                            // its range to none, and overlapping zones would each receive it.
                            if (valueTimesFactor >= zoneInfo.Zone.Low && valueTimesFactor < zoneInfo.Zone.High)
                            {
                                zoneInfo.Times.Add(new ValueRange<System.DateTime>(previousTime, currentTime));

                                // Also keep track of elevation gain from elevation track.
                                ITimeValueEntry<float> startAltitudeValue = activityInfo.SmoothedElevationTrack.GetInterpolatedValue(previousTime);
                                // Elevation change is net (end minus start), so descents subtract.
                                // A null lookup, e.g. a time outside the elevation track, adds
                                // nothing for that range.
                                ITimeValueEntry<float> endAltitudeValue = activityInfo.SmoothedElevationTrack.GetInterpolatedValue(currentTime);
                                if (startAltitudeValue != null && endAltitudeValue != null)
                                {
                                    zoneInfo.ElevationChangeMeters += (double)endAltitudeValue.Value - (double)startAltitudeValue.Value;
                                }
                            }
                        }
                    }
                    // previousValue only signals that a prior sample exists; the first sample
                    // starts no range.
                    previousValue = value;
                    previousTime = currentTime;
                }

                IValueRangeSeries<System.DateTime> pauses = activityInfo.NonMovingTimes;
                // CalculateTotals adds each zone's figures into totalInfo, so totalInfo must not
                // be in Zones yet or it would reset and add to itself.
                foreach (ZoneInfo zoneInfo in categoryInfo.Zones)
                {
                    zoneInfo.CalculateTotals(pauses, activityInfo.MovingDistanceMetersTrack, activityInfo.SmoothedHeartRateTrack);
                }

			    // CalculateTotals never runs on the total row, so its heart rate comes from the
			    // whole activity.
			    totalInfo.AverageHeartRate = activityInfo.AverageHeartRate;
			    totalInfo.MaximumHeartRate = activityInfo.MaximumHeartRate;
                categoryInfo.Zones.Add(totalInfo);
            }

            return categoryInfo;
        }

        private IList<ZoneInfo> zones = new List<ZoneInfo>();
        #region Constructor
        /// <summary>
        /// Instances are only built through Calculate.
        /// </summary>
        private ZoneCategoryInfo(IZoneCategory category)
        {
            this.category = category;
        }
        #endregion

        #region Properties
        public IZoneCategory Category
        {
            get { return category; }
        }
        /// <summary>
        /// List of zones in order from low to high plus a ZoneInfo for the composite totals.
        /// </summary>
        public IList<ZoneInfo> Zones
        {
            get { return zones; }
        }
        #endregion

        /// <summary>
        /// Provides a name for the 'Total' zone.
        /// </summary>
        private class TotalZone : INamedLowHighZone, System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// The total row's zone is fixed: setters throw, and infinite bounds make it hold every
            /// value.
            /// </summary>
            public string Name
            {
                get { return Resources.Common_Label_Total; }
                set { throw new NotSupportedException(); }
            }
            public System.Drawing.Color Color
            {
                get { return System.Drawing.Color.Empty; }
                set { throw new NotSupportedException(); }
            }
            public float Low
            {
                get { return Single.NegativeInfinity; }
                set { throw new NotSupportedException(); }
            }
            public float High
            {
                get { return Single.PositiveInfinity; }
                set { throw new NotSupportedException(); }
            }
            public event PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }
    }
}
