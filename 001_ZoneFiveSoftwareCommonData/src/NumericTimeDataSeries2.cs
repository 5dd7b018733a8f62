/*
 * Stores a numeric time series whose times live in the TimeDataSeriesBase elapsed-seconds storage
 * and whose values live in one of two parallel arrays. Values start in a compact byte array while
 * every value is a whole number from 0 to 255, and switch once and for good to a float array when
 * any other value arrives. Add keeps entries ordered by elapsed time by appending, inserting,
 * replacing or moving the start time back. The indexer, enumerators, IndexOf and
 * GetInterpolatedValue read whichever array is active. The base class calls the overrides to
 * resize, insert, remove, clear and compact that array.
 */
using System;
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Data.Algorithm;

namespace ZoneFiveSoftware.Common.Data
{
   /// <summary>
   /// Most public members lock on the instance, while the enumerators and private helpers do not.
   /// </summary>
   public class NumericTimeDataSeries2 : TimeDataSeriesBase<float>, INumericTimeDataSeries
   {
      #region Private values
      /// <summary>
      /// Exactly one of the two value arrays is non-null: float storage is null until
      /// _CreateFloatData runs, and the byte array is then set to null.
      /// </summary>
      private float[] valueFloatData;
      private byte[] valueByteData = new byte[0];
      private IInterpolateValues<float> interpolator = new InterpolateValues.Float();
      #endregion

      #region Constructors
      public NumericTimeDataSeries2()
      {
      }

      /// <summary>
      /// Create a new NumericTimeDataSeries from an existing data series in which the StartTime,
      /// Time DistanceMeters pairs and AllowMultipleAtSameTime are copied.  For the time being,
      /// this makes a copy of the current structure but, in the future, this can return a time-
      /// shared DataSeries where both share the same time pairs under the hood.
      /// </summary>
      /// <param name="dataSeries"></param>
      public NumericTimeDataSeries2(INumericTimeDataSeries dataSeries)
      {
         // Each source entry is re-added at its absolute time, so the byte-or-float choice is made
         // again from the copied values.
         AllowMultipleAtSameTime = dataSeries.AllowMultipleAtSameTime;
         if (dataSeries.Count > 0)
         {
            DateTime startTime = dataSeries.StartTime;
            foreach (ITimeValueEntry<float> entry in dataSeries)
            {
               Add(startTime.AddSeconds(entry.ElapsedSeconds), entry.Value);
            }
            // Once done, trim the excess capacity in the data series.
            Capacity = Count;
         }
      }
      #endregion

      public override string ToString()
      {
         return "[numEntries=" + Count + ", elapsed=" + TotalElapsedSeconds + "]";
      }

      public float Min
      {
         get { return NumericTimeDataSeries.Min(this); }
      }

      public float Max
      {
         get { return NumericTimeDataSeries.Max(this); }
      }

      public float Avg
      {
         get { return NumericTimeDataSeries.Avg(this); }
      }

      /// <summary>
      /// Times are truncated to whole seconds from StartTime, so two times in the same second share
      /// an elapsed value.
      /// </summary>
      public void Add(DateTime time, float value)
      {
          lock (this)
          {
              // The conversion happens before any storage write, so a value that does not fit a
              // byte never passes through a byte cast.
              if (!_IsByte(value))
              {
                  _CreateFloatData();
              }
              // Converting to UTC keeps elapsed offsets consistent when callers pass local times.
              time = time.ToUniversalTime();
              if (Count == 0)
              {
                  SetStartTime(time);
                  DoAdd(0, value);
              }
              else
              {
                  uint previousTotal = TotalElapsedSeconds;
                  // For example, with StartTime 10:00:00 and entries at 0, 10 and 20 seconds,
                  // adding 10:00:15 gives 15, which is not past the total of 20, so it takes the
                  // search branch below.
                  int newElapsed = (int)(time - StartTime).TotalSeconds;

                  // A time before StartTime moves the start back, and every existing entry gets an
                  // offset that is larger by the gap.
                  if (newElapsed < 0)
                  {
                      // insert beginning must shift all values to create room for a new time before
                      // the start time (which implies the start of this series needs moved back).
                      uint deltaLength = previousTotal + (uint)-newElapsed;
                      // The shifted total must still fit; above 65535 seconds the elapsed storage
                      // is widened before any shifting.
                      if (deltaLength > ushort.MaxValue)
                      {
                          ConvertElapsedData(); // now at 32-bit values.
                      }

                      // set new StartTime
                      SetStartTime(time);
                      // increment all elapsed values by the elapsed staggering
                      ShiftElapsedTimes(-newElapsed);

                      DoInsert(0, 0, value);
                  }
                  else
                  {
                      // A time equal to the last elapsed value is not appended here; it goes
                      // through the search so it can replace a duplicate.
                      if (newElapsed > previousTotal)
                      {
                         // simple case with adding to the end of the data.
                         DoAdd((uint)newElapsed, value);
                      }
                      else
                      {
                         int pos = -1;
                         try
                         {
                            // A failed search is traced and leaves pos at -1, so the value is
                            // appended.
                            pos = TimeDataSeries.FindPosOnOrBefore(this, time);
                         }
                         catch (Exception e)
                         {
                            System.Diagnostics.Trace.WriteLine(e.Message);
                         }
                         if (pos != -1)
                         {
                            pos = FindIndexAfter(pos, newElapsed);
                            if (pos < Count)
                            {
                               uint elapsed = GetElapsedAtIndex(pos);
                               // When multiple entries may not share a time, a matching elapsed
                               // value overwrites the existing value instead of adding an entry.
                               if ((elapsed == newElapsed) && !AllowMultipleAtSameTime)
                               {
                                  SetValueAt(pos, value);
                                  return;
                               }

                               // Inserting before the first later entry keeps entries in time
                               // order; in the 15-second example the new entry lands between 10
                               // and 20.
                               if (elapsed > newElapsed)
                               {
                                  DoInsert(pos, (uint)newElapsed, value);
                                  return;
                               }
                            }
                         }
                         DoAdd((uint)newElapsed, value);
                      }
                  }
              }
          }
      }

      #region MutableDataRows interface
      /// <summary>
      /// A non-byte value first moves the whole series to float storage; the byte cast below is
      /// reached only when the value is already a whole number from 0 to 255.
      /// </summary>
      public override void SetValueAt(int index, float value)
      {
          lock (this)
          {
              if (!_IsByte(value))
              {
                  _CreateFloatData();
              }
              if (valueByteData != null)
              {
                  valueByteData[index] = (byte)value;
              }
              if (valueFloatData != null)
              {
                  valueFloatData[index] = value;
              }
          }
      }
      #endregion

      #region INumericTimeDataSeries Interface
      /// <summary>
      /// Each access builds a new entry holding the elapsed seconds and the value, so changing the
      /// returned object does not change the series.
      /// </summary>
      public ITimeValueEntry<float> this[int index]
      {
          get
          {
              ITimeValueEntry<float> entry;
              lock (this)
              {
                  uint elapsed = GetElapsedAtIndex(index);
                  if (valueByteData != null)
                  {
                      entry = new TimeValueEntry<float>(elapsed, valueByteData[index]);
                  }
                  else
                  {
                      entry = new TimeValueEntry<float>(elapsed, valueFloatData[index]);
                  }
              }
              return entry;
          }
      }

      /// <summary>
      /// The search jumps to the entry on or before the item's time, steps back to the first entry
      /// with that elapsed value, then scans forward through entries sharing it, comparing values.
      /// For entries at 0, 5, 5, 5 with values 1, 2, 3, 4, the item (5, 3) gives index 2. A time
      /// mismatch or no equal value gives -1.
      /// </summary>
      public int IndexOf(ITimeValueEntry<float> item)
      {
          int index;
          lock (this)
          {
              index = -1;
              if (Count == 0)
              {
                  return index;
              }

              try
              {
                  index = TimeDataSeries.FindPosOnOrBefore(this, StartTime.AddSeconds(item.ElapsedSeconds));
              }
              catch (Exception)
              {
                  // Ignore this exception, index stays -1 below
              }
              if (index != -1)
              {
                  uint elapsed = GetElapsedAtIndex(index);
                  if (elapsed != item.ElapsedSeconds)
                  {
                      index = -1;
                  }
                  else
                  {
                      while ((index > 0) && (GetElapsedAtIndex(index - 1) >= item.ElapsedSeconds))
                      {
                          index--;
                      }
                      while ((index < Count) && (GetElapsedAtIndex(index) == item.ElapsedSeconds))
                      {
                          if ((valueByteData != null) && (valueByteData[index] == item.Value))
                          {
                              return index;
                          }
                          else if ((valueFloatData != null) && (valueFloatData[index] == item.Value))
                          {
                              return index;
                          }
                          index++;
                      }
                      index = -1;
                  }
              }
          }
          return index;
      }

      /// <summary>
      /// Count is read once when enumeration starts, and no lock is held between items.
      /// </summary>
      public IEnumerable<float> GetValueEnumerator()
      {
         for (int count = Count, i = 0; i < count; i++)
         {
            yield return valueByteData != null ? valueByteData[i] : valueFloatData[i];
         }
      }

      /// <summary>
      /// This maps an entry's elapsed seconds back to an absolute time from this series' StartTime.
      /// </summary>
      public DateTime EntryDateTime(ITimeValueEntry<float> entry)
      {
         return StartTime.AddSeconds(entry.ElapsedSeconds);
      }

      /// <summary>
      /// The result is null past the last sample, at or after the last sample unless the time
      /// matches it exactly, and between two samples that share an elapsed value.
      /// </summary>
      public ITimeValueEntry<float> GetInterpolatedValue(DateTime time)
      {
          ITimeValueEntry<float> entry;
          lock (this)
          {
              // The offset is truncated to whole seconds, so a query between two samples at the
              // same second returns the earlier sample.
              uint elapsed = (uint)(time - StartTime).TotalSeconds;
              if (elapsed < 0 || elapsed > TotalElapsedSeconds)
              {
                  entry = null;
              }
              else
              {
                  int pos = TimeDataSeries.FindPosOnOrBefore(this, time);
                  if (pos < 0 || pos > Count - 1)
                  {
                      entry = null;
                  }
                  else
                  {
                      TimeValueEntry<float> firstValue = new TimeValueEntry<float>(GetElapsedAtIndex(pos), _GetValueAt(pos));

                      if (firstValue.ElapsedSeconds == elapsed)
                      {
                          entry = firstValue;
                      }
                      else if (pos < Count - 1)
                      {
                          TimeValueEntry<float> secondValue = new TimeValueEntry<float>(GetElapsedAtIndex(pos + 1), _GetValueAt(pos + 1));
                          long diff = secondValue.ElapsedSeconds - firstValue.ElapsedSeconds;
                          if (diff > 0)
                          {
                              // For samples at 0 and 10 seconds and a query at 4 seconds, percent
                              // is 0.4, which is passed to the interpolator with the two values.
                              double percent = (double)(elapsed - firstValue.ElapsedSeconds) / diff;
                              float value = interpolator.Interpolate(firstValue.Value, secondValue.Value, percent);
                              entry = new TimeValueEntry<float>(elapsed, value);
                          }
                          else
                          {
                              entry = null;
                          }
                      }
                      else
                      {
                          entry = null;
                      }
                  }
              }
          }
          return entry;
      }

      /// <summary>
      /// Entries are built on the fly from the elapsed storage and the active value array.
      /// </summary>
      public IEnumerator<ITimeValueEntry<float>> GetEnumerator()
      {
         for (int count = Count, i = 0; i < count; i++)
         {
            yield return new TimeValueEntry<float>(GetElapsedAtIndex(i), valueByteData != null ? valueByteData[i] : valueFloatData[i]);
         }
      }

      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
      {
          return GetEnumerator();
      }
      #endregion

      #region Abstract/virtual member implementation
      /// <summary>
      /// Only the active array is resized, so the other stays null.
      /// </summary>
      protected override void ResizeValueData(int length)
      {
         if (valueByteData != null)
         {
            Array.Resize(ref valueByteData, length);
         }
         if (valueFloatData != null)
         {
            Array.Resize(ref valueFloatData, length);
         }
      }

      /// <summary>
      /// The base class uses this accumulator to rebuild the value arrays from a chosen subset of
      /// indices.
      /// </summary>
      protected override IDataValueAccumulator GetDataAccumulator()
      {
         return new Accumulator(this);
      }

      /// <summary>
      /// After clearing, a series starts again with compact byte storage, even if it used floats
      /// before.
      /// </summary>
      protected override void ClearValueData()
      {
         valueByteData = new byte[0];
         valueFloatData = null;
      }

      /// <summary>
      /// Each insert copies the whole array through a list, so its cost grows with the series
      /// length.
      /// </summary>
      protected override void InsertValueAt(int index, float value)
      {
         if (valueByteData != null)
         {
            List<byte> data = new List<byte>(valueByteData);
            data.Insert(index, (byte)value);
            valueByteData = data.ToArray();
         }
         if (valueFloatData != null)
         {
            List<float> data = new List<float>(valueFloatData);
            data.Insert(index, value);
            valueFloatData = data.ToArray();
         }
      }

      protected override void RemoveValueAt(int index)
      {
         if (valueByteData != null)
         {
            List<byte> data = new List<byte>(valueByteData);
            data.RemoveAt(index);
            valueByteData = data.ToArray();
         }
         if (valueFloatData != null)
         {
            List<float> data = new List<float>(valueFloatData);
            data.RemoveAt(index);
            valueFloatData = data.ToArray();
         }
      }

      /// <summary>
      /// Once float storage exists every value counts as non-byte, so the series never switches
      /// back. For example, 72 fits a byte, while 72.5, 300, -1 and NaN do not; NaN fails the final
      /// equality because NaN never equals itself.
      /// </summary>
      private bool _IsByte(float value)
      {
          if ((valueFloatData != null) || (value < 0 || value > 255f))
          {
              return false;
          }
          return (byte)value == value;
      }

      /// <summary>
      /// Return the value at a given index without the overhead of locking.
      /// </summary>
      /// <param name="index"></param>
      /// <returns></returns>
      private float _GetValueAt(int index)
      {
          if (valueByteData != null)
          {
              return valueByteData[index];
          }
          return valueFloatData[index];
      }

      /// <summary>
      /// Only the first Count entries are copied; the float array keeps the same length as the byte
      /// array, so spare capacity is preserved.
      /// </summary>
      private void _CreateFloatData()
      {
         if (valueFloatData != null)
         {
            return;
         }
         valueFloatData = new float[valueByteData.Length];
         for (int count = Count, i = 0; i < count; i++)
         {
            valueFloatData[i] = valueByteData[i];
         }
         valueByteData = null;
      }
      #endregion

      #region Helper class
      /// <summary>
      /// AddValue collects the value at each kept index into a list for the active storage type,
      /// and ReplaceData then swaps that list in as the new array. ReplaceData must come after all
      /// AddValue calls, and the storage type must not change in between, or the lists will not
      /// match the active array.
      /// </summary>
      private class Accumulator : IDataValueAccumulator
      {
         private NumericTimeDataSeries2 series;
         private List<byte> byteData = new List<byte>();
         private List<float> floatData = new List<float>();

         public Accumulator(NumericTimeDataSeries2 series)
         {
            this.series = series;
         }

         public void AddValue(int index)
         {
            if (series.valueByteData != null)
            {
               byteData.Add(series.valueByteData[index]);
            }
            if (series.valueFloatData != null)
            {
               floatData.Add(series.valueFloatData[index]);
            }
         }

         public void ReplaceData()
         {
            if (series.valueByteData != null)
            {
               series.valueByteData = byteData.ToArray();
            }
            if (series.valueFloatData != null)
            {
               series.valueFloatData = floatData.ToArray();
            }
         }
      }
      #endregion
   }
}
