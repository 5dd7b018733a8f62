// Stand-in of the host program's in-memory logbook: only what the plug-ins and the host window use.
using System;
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Data;
using ZoneFiveSoftware.Common.Data.GPS;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Data.Fitness.CustomData;

namespace BrareTia.Data
{
    public class Activity : ExtensionDataItem, IActivity
    {
        public Activity(DateTime utcStart, IActivityCategory category)
            : base(Guid.NewGuid().ToString())
        {
            StartTime = utcStart;
            TimeZoneUtcOffset = TimeZoneInfo.Local.GetUtcOffset(utcStart);
            Category = category;
            Name = string.Empty;
            Notes = string.Empty;
            Location = string.Empty;
            CalcSpeedFromDistanceTrack = true;
            TotalTimeEntered = TimeSpan.Zero;
        }

        public IMetadata Metadata
        {
            get { return metadata; }
        }

        public DateTime StartTime { get; set; }
        public bool HasStartTime { get; set; }
        public TimeSpan TimeZoneUtcOffset { get; set; }

        public IActivityCategory Category { get; set; }
        public string Name { get; set; }
        public string Notes { get; set; }
        public string Location { get; set; }
        public int Intensity { get; set; }

        public bool UseEnteredData { get; set; }
        public bool CalcSpeedFromDistanceTrack { get; private set; }
        public TimeSpan TotalTimeEntered { get; set; }
        public float TotalDistanceMetersEntered { get; set; }
        public float TotalAscendMetersEntered { get; set; }
        public float TotalDescendMetersEntered { get; set; }
        public float AverageHeartRatePerMinuteEntered { get; set; }
        public float MaximumHeartRatePerMinuteEntered { get; set; }
        public float AverageCadencePerMinuteEntered { get; set; }
        public float MaximumCadencePerMinuteEntered { get; set; }
        public float AveragePowerWattsEntered { get; set; }
        public float MaximumPowerWattsEntered { get; set; }
        public float TotalCalories { get; set; }

        public IActivityLaps Laps
        {
            get { return laps; }
        }

        public IValueRangeSeries<DateTime> TimerPauses
        {
            get { return timerPauses; }
        }

        public IList<float> DistanceMarkersMeters
        {
            get { return distanceMarkersMeters; }
        }

        public IGPSRoute GPSRoute { get; set; }
        public IDistanceDataTrack DistanceMetersTrack { get; set; }
        public INumericTimeDataSeries ElevationMetersTrack { get; set; }
        public INumericTimeDataSeries HeartRatePerMinuteTrack { get; set; }
        public INumericTimeDataSeries CadencePerMinuteTrack { get; set; }
        public INumericTimeDataSeries PowerWattsTrack { get; set; }
        public INumericTimeDataSeries TemperatureCelsiusTrack { get; set; }
        public INumericTimeDataSeries VerticalOscillationMillimetersTrack { get; set; }
        public INumericTimeDataSeries GroundContactTimeMillisecondsTrack { get; set; }
        public INumericTimeDataSeries LeftPowerPercentTrack { get; set; }
        public INumericTimeDataSeries TotalHemoglobinConcentrationTrack { get; set; }
        public INumericTimeDataSeries SaturatedHemoglobinPercentTrack { get; set; }

        public void SetCustomDataValue(ICustomDataFieldDefinition definition, object value)
        {
            customDataValues[definition.Id] = value;
        }

        /// <summary>
        /// The value of a custom data field; null if none was set.
        /// </summary>
        public object GetCustomDataValue(ICustomDataFieldDefinition definition)
        {
            object value;
            return customDataValues.TryGetValue(definition.Id, out value) ? value : null;
        }

        private Metadata metadata = new Metadata();
        private LapInfoList laps = new LapInfoList();
        private ValueRangeSeries<DateTime> timerPauses = new ValueRangeSeries<DateTime>();
        private List<float> distanceMarkersMeters = new List<float>();
        private Dictionary<Guid, object> customDataValues = new Dictionary<Guid, object>();
    }
}
