using System;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    /// <summary>
    /// Describes which laps of an activity to show: the recorded laps, laps at the activity's custom
    /// distance markers, or a lap every so many meters.
    /// </summary>
    public class ActivityLapsType
    {
        public enum LapKind
        {
            RecordedLaps,
            CustomDistance,
            Distance
        }

        private static readonly ActivityLapsType recordedLapsType = new ActivityLapsType(LapKind.RecordedLaps, 0);

        private LapKind kind;
        private double distanceMeters;

        private ActivityLapsType(LapKind kind, double distanceMeters)
        {
            this.kind = kind;
            this.distanceMeters = distanceMeters;
        }

        /// <summary>
        /// The laps recorded with the activity.
        /// </summary>
        public static ActivityLapsType RecordedLapsType
        {
            get { return recordedLapsType; }
        }

        public LapKind Kind
        {
            get { return kind; }
        }

        /// <summary>
        /// Length of each lap for the Distance kind.
        /// </summary>
        public double DistanceMeters
        {
            get { return distanceMeters; }
        }
    }
}
