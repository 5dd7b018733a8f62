using System;

namespace ZoneFiveSoftware.Common.Data.Algorithm
{
   /// <summary>
   /// Helper utilities for time based data series
   /// </summary>
   public class TimeDataSeries
   {
      /// <summary>
      /// Only static helpers live here, so instances are never created.
      /// </summary>
      private TimeDataSeries()
      {
      }

      /// <summary>
      /// Given a provided time, this method will search the input data set
      /// and find the position of the value closest to, but not later than
      /// the specified time. 
      /// 
      /// If its on an interval, it returns that position.
      /// If its before the data set, it returns -1
      /// If its after the data set, it returns Count-1
      /// If its within an interval, it returns the earlier offset
      /// </summary>
      public static int FindPosOnOrBefore<T>(ITimeDataSeries<T> data, DateTime date)
      {
         //Basic error testing
         if ((data == null) || (data.Count == 0))
         {
            return -1;
         }

         //If its before the tracks time span, return -1
         if (date < data.StartTime)
         {
            return -1;
         }

         // Any date at or after the end of the series maps to the last sample.
         DateTime end = data.StartTime.AddSeconds(data.TotalElapsedSeconds);
         if (date >= end)
         {
            return data.Count - 1;
         }

         //The date is within the range of the data set, find it
         UInt32 secPast = (UInt32) (date - data.StartTime).TotalSeconds;

         // The binary search requires samples sorted by ascending ElapsedSeconds. The time offset
         // above is truncated to whole seconds, so 90.7 s past the start is searched as 90.
         int left = 0;
         int position = 0;
         int right = data.Count - 1;

         //Binary search to find the closest value
         while (left <= right)
         {
            //Get the current middle element
            position = (left + right) / 2;

            //Too far past? Search from [left to cur-1]
            if (data[position].ElapsedSeconds > secPast)
            {
               right = position - 1;
            }

            //Too far before? Search from [cur+1 to right]
            else if (data[position].ElapsedSeconds < secPast)
            {
               left = position + 1;
            }

            //Found it, return it in all its glory! spawn trumpets
            else
            {
               // An exact match returns at once. With duplicate ElapsedSeconds values, any of the
               // equal samples may be the one returned.
               return position;
            }
         }

         //Debug assert condition Ensure that we found a close enough element
         if (data[position].ElapsedSeconds >= secPast)
         {
            //We found the position that was past our time, use the last position
            if (position > 0)
            {
               // When the search ends on the sample after the target, step back one. Example:
               // elapsed {0, 10, 20} with 15 s ends at index 2, which becomes 1.
               position--;
            }
         }
         // This throws only when no sample lies before the target, which happens at index 0 when
         // the first sample's ElapsedSeconds is not below the offset.
         if (data[position].ElapsedSeconds >= secPast)
         {
            throw new Exception("FindPosOnOrBefore: Didn't find element properly.");
         }

         return position;
      }
   }
}
