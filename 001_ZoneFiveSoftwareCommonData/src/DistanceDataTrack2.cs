using System;
using ZoneFiveSoftware.Common.Data.Algorithm;

namespace ZoneFiveSoftware.Common.Data
{
    /// <summary>
    /// Stores a distance-related track of an activity.  Extends NumericTimeDataSeries2 to add functionality
    /// relevant to tracks that are a cumulative sum of distance over time (instead of e.g. heart rate over time).
    /// </summary>
    public class DistanceDataTrack2 : NumericTimeDataSeries2, IDistanceDataTrack
   {
      #region Constructors
      public DistanceDataTrack2()
      {
      }

      public DistanceDataTrack2(INumericTimeDataSeries dataSeries)
         : base(dataSeries)
      {
      }
      #endregion

      #region IDistanceDataTrack Members
      /// <summary>
      /// This function converts from distance to time based on the distance value
      ///
      /// Keyword arguments:
      /// distance -- distance value in meters
      /// </summary>
      public DateTime GetTimeAtDistanceMeters(Double distance)
      {
          // A negative distance or a track with fewer than two samples has nothing to interpolate
          // between, so the series start time is returned.
          if ((distance < 0) || (Count < 2))
              return StartTime;

          // Distances beyond the last sample are not extrapolated; they map to the time of the
          // last sample.
          if (distance > this[Count-1].Value)
              return StartTime.AddSeconds(this[Count - 1].ElapsedSeconds);

          for (int i=1; i<Count; ++i)
          {
              if (this[i].Value==distance)
                  return StartTime.AddSeconds(this[i].ElapsedSeconds);

              if (this[i].Value > distance)
              {
                  float startDistance = this[i-1].Value;
                  float endDistance = this[i].Value;

                  // Equal neighbouring distances, such as during a stop, would divide by zero, so
                  // the later sample's time is used.
                  if (startDistance == endDistance)
                      return StartTime.AddSeconds(this[i].ElapsedSeconds);

                  // Linear weight between the bracketing samples, e.g. 100 m at 0 s and 200 m at
                  // 20 s give weight 0.5 for 150 m, so 10 s.
                  double weight2 = (distance - startDistance) / (endDistance - startDistance);
                  double startElapsedSeconds = this[i-1].ElapsedSeconds;
                  double endElapsedSeconds = this[i].ElapsedSeconds;

                  return StartTime.AddSeconds(startElapsedSeconds).AddSeconds(weight2*(endElapsedSeconds-startElapsedSeconds));
              }
          }

          // Only reached when no sample compares at or above the distance, e.g. for a NaN
          // distance.
          return StartTime.AddSeconds(this[Count - 1].ElapsedSeconds);
      }
      #endregion
    }
}
