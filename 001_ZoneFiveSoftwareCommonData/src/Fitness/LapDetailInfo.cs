/*
 * Mutable holder for the computed summary of one lap or lap group: times, active elapsed time,
 * distance, elevation change, heart rate, cadence and power statistics, and pool lengths. Every
 * property is a plain get and set over its field except EndElapsed and EndDistanceMeters, which
 * have no setter and add a start value to a lap value on each read, so they follow later changes
 * to either part. PriorLap links a lap to another LapDetailInfo, but this class only stores that
 * reference.
 */
using System;
using System.Collections.Generic;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    /// <summary>
    /// Summary information about one lap (or a group of laps) of an activity, as calculated by ActivityInfo.
    /// Values that are not known are NaN.
    /// </summary>
    public class LapDetailInfo
    {
        /// <summary>
        /// DateTime.MinValue marks a time not yet set. EndTime is stored apart from StartTime plus
        /// LapElapsed because LapElapsed leaves out paused time: a lap from 10:00:00 to 10:10:00
        /// with a two minute pause has 10 minutes between its times but a LapElapsed of 8 minutes.
        /// </summary>
        private DateTime startTime = DateTime.MinValue;
        private DateTime endTime = DateTime.MinValue;
        /// <summary>
        /// Both are zero until set; EndElapsed is derived from them.
        /// </summary>
        private TimeSpan startElapsed = TimeSpan.Zero;
        private TimeSpan lapElapsed = TimeSpan.Zero;
        private float startDistanceMeters = 0;
        private float lapDistanceMeters = 0;
        private LapDetailInfo priorLap = null;
        private bool rest = false;
        private string notes = "";
        /// <summary>
        /// Starts at 0, unlike the heart rate, cadence and power fields below, which start at NaN.
        /// </summary>
        private float elevationChangeMeters = 0;
        private float startingHeartRatePerMinute = float.NaN;
        private float endingHeartRatePerMinute = float.NaN;
        private float minimumHeartRatePerMinute = float.NaN;
        private float maximumHeartRatePerMinute = float.NaN;
        private float averageHeartRatePerMinute = float.NaN;
        private float minimumCadencePerMinute = float.NaN;
        private float maximumCadencePerMinute = float.NaN;
        private float averageCadencePerMinute = float.NaN;
        private float minimumPowerWatts = float.NaN;
        private float maximumPowerWatts = float.NaN;
        private float averagePowerWatts = float.NaN;
        /// <summary>
        /// Starts as an empty list owned by this object; the setter replaces the reference without
        /// a check, so a list passed in is shared with the caller and null can be stored.
        /// </summary>
        private IList<IPoolLengthInfo> poolLengths = new List<IPoolLengthInfo>();

        #region Time
        public DateTime StartTime
        {
            get { return startTime; }
            // Setting StartTime moves neither EndTime nor StartElapsed; callers keep them
            // consistent.
            set { startTime = value; }
        }
        public DateTime EndTime
        {
            get { return endTime; }
            set { endTime = value; }
        }
        /// <summary>
        /// Active (not paused) time from the start of the activity to the start of this lap.
        /// </summary>
        public TimeSpan StartElapsed
        {
            get { return startElapsed; }
            set { startElapsed = value; }
        }
        /// <summary>
        /// Active (not paused) time of this lap.
        /// </summary>
        public TimeSpan LapElapsed
        {
            get { return lapElapsed; }
            set { lapElapsed = value; }
        }
        public TimeSpan EndElapsed
        {
            // For example, StartElapsed of 20 minutes and LapElapsed of 5 minutes give 25 minutes.
            get { return startElapsed + lapElapsed; }
        }
        #endregion

        #region Distance
        public float StartDistanceMeters
        {
            get { return startDistanceMeters; }
            set { startDistanceMeters = value; }
        }
        public float LapDistanceMeters
        {
            get { return lapDistanceMeters; }
            set { lapDistanceMeters = value; }
        }
        public float EndDistanceMeters
        {
            // For example, a start of 5000 and a lap of 1000 give 6000 meters; the sum is done in
            // float.
            get { return startDistanceMeters + lapDistanceMeters; }
        }
        #endregion

        public LapDetailInfo PriorLap
        {
            get { return priorLap; }
            set { priorLap = value; }
        }
        public bool Rest
        {
            get { return rest; }
            set { rest = value; }
        }
        public string Notes
        {
            get { return notes; }
            set { notes = value; }
        }
        public float ElevationChangeMeters
        {
            get { return elevationChangeMeters; }
            set { elevationChangeMeters = value; }
        }

        #region Heart rate
        public float StartingHeartRatePerMinute
        {
            get { return startingHeartRatePerMinute; }
            set { startingHeartRatePerMinute = value; }
        }
        public float EndingHeartRatePerMinute
        {
            get { return endingHeartRatePerMinute; }
            set { endingHeartRatePerMinute = value; }
        }
        public float MinimumHeartRatePerMinute
        {
            get { return minimumHeartRatePerMinute; }
            set { minimumHeartRatePerMinute = value; }
        }
        public float MaximumHeartRatePerMinute
        {
            get { return maximumHeartRatePerMinute; }
            set { maximumHeartRatePerMinute = value; }
        }
        public float AverageHeartRatePerMinute
        {
            get { return averageHeartRatePerMinute; }
            set { averageHeartRatePerMinute = value; }
        }
        #endregion

        #region Cadence
        public float MinimumCadencePerMinute
        {
            get { return minimumCadencePerMinute; }
            set { minimumCadencePerMinute = value; }
        }
        public float MaximumCadencePerMinute
        {
            get { return maximumCadencePerMinute; }
            set { maximumCadencePerMinute = value; }
        }
        public float AverageCadencePerMinute
        {
            get { return averageCadencePerMinute; }
            set { averageCadencePerMinute = value; }
        }
        #endregion

        #region Power
        public float MinimumPowerWatts
        {
            get { return minimumPowerWatts; }
            set { minimumPowerWatts = value; }
        }
        public float MaximumPowerWatts
        {
            get { return maximumPowerWatts; }
            set { maximumPowerWatts = value; }
        }
        public float AveragePowerWatts
        {
            get { return averagePowerWatts; }
            set { averagePowerWatts = value; }
        }
        #endregion

        /// <summary>
        /// The swimming pool lengths of this lap.
        /// </summary>
        public IList<IPoolLengthInfo> PoolLengths
        {
            get { return poolLengths; }
            set { poolLengths = value; }
        }
    }
}
