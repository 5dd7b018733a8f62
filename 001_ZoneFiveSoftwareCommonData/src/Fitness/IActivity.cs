/*
 * Contract for one logged activity: its start time and time zone offset, category and descriptive
 * text, user-entered totals, laps, timer pauses, distance markers, and its recorded data tracks.
 * Plug-in text comes through the inherited IExtensionData, and custom field values are set with
 * SetCustomDataValue.
 */
using System;
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Data;
using ZoneFiveSoftware.Common.Data.GPS;
using ZoneFiveSoftware.Common.Data.Fitness.CustomData;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    public interface IActivity : IGPSRouteItem, IExtensionData
    {
        IMetadata Metadata { get; }

        /// <summary>
        /// Start time (UTC).
        /// </summary>
        DateTime StartTime { get; set; }
        bool HasStartTime { get; set; }
        TimeSpan TimeZoneUtcOffset { get; set; }

        IActivityCategory Category { get; set; }
        string Name { get; set; }
        string Notes { get; set; }
        string Location { get; set; }
        int Intensity { get; set; }

        bool UseEnteredData { get; set; }
        bool CalcSpeedFromDistanceTrack { get; }
        TimeSpan TotalTimeEntered { get; set; }
        float TotalDistanceMetersEntered { get; set; }
        float TotalAscendMetersEntered { get; set; }
        float TotalDescendMetersEntered { get; set; }
        float AverageHeartRatePerMinuteEntered { get; set; }
        float MaximumHeartRatePerMinuteEntered { get; set; }
        float AverageCadencePerMinuteEntered { get; set; }
        float MaximumCadencePerMinuteEntered { get; set; }
        float AveragePowerWattsEntered { get; set; }
        float MaximumPowerWattsEntered { get; set; }
        /// <summary>
        /// Energy in kilocalories.
        /// </summary>
        float TotalCalories { get; set; }

        IActivityLaps Laps { get; }
        /// <summary>
        /// DateTimeRangeSeries and NumericTimeDataSeries.MinMaxAvgRange take a series of this type
        /// to leave paused time out; they sort the ranges first and count overlapping ranges once,
        /// so the ranges need not be ordered or disjoint.
        /// </summary>
        IValueRangeSeries<DateTime> TimerPauses { get; }
        /// <summary>
        /// ActivityLapsType's CustomDistance kind describes laps at these markers.
        /// </summary>
        IList<float> DistanceMarkersMeters { get; }

        IGPSRoute GPSRoute { get; set; }
        IDistanceDataTrack DistanceMetersTrack { get; set; }
        /// <summary>
        /// NumericTimeDataSeries can summarize these tracks with Min, Max, Avg, Smooth and
        /// MinMaxAvgRange, which treat each value as held until the next sample; an empty track
        /// gives NaN.
        /// </summary>
        INumericTimeDataSeries ElevationMetersTrack { get; set; }
        INumericTimeDataSeries HeartRatePerMinuteTrack { get; set; }
        INumericTimeDataSeries CadencePerMinuteTrack { get; set; }
        INumericTimeDataSeries PowerWattsTrack { get; set; }
        INumericTimeDataSeries TemperatureCelsiusTrack { get; set; }
        INumericTimeDataSeries VerticalOscillationMillimetersTrack { get; set; }
        INumericTimeDataSeries GroundContactTimeMillisecondsTrack { get; set; }
        INumericTimeDataSeries LeftPowerPercentTrack { get; set; }
        INumericTimeDataSeries TotalHemoglobinConcentrationTrack { get; set; }
        INumericTimeDataSeries SaturatedHemoglobinPercentTrack { get; set; }

        /// <summary>
        /// The definition comes from the logbook's ICustomDataFieldDefinitions; the value is typed
        /// object, so nothing in this signature ties it to the definition's data type.
        /// </summary>
        void SetCustomDataValue(ICustomDataFieldDefinition definition, object value);
    }
}
