// Stand-in of the host program's in-memory logbook: only what the plug-ins and the host window use.
using System;
using System.Collections;
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Data.Fitness;

namespace BrareTia.Data
{
    public class LapInfoList : IActivityLaps
    {
        public int Count
        {
            get { return laps.Count; }
        }

        public ILapInfo this[int index]
        {
            get { return laps[index]; }
        }

        public ILapInfo Add(DateTime startTime, TimeSpan totalTime)
        {
            LapInfo lap = new LapInfo(startTime, totalTime);
            laps.Add(lap);
            return lap;
        }

        public void Clear()
        {
            laps.Clear();
        }

        public IEnumerator<ILapInfo> GetEnumerator()
        {
            return laps.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private List<ILapInfo> laps = new List<ILapInfo>();
    }
}
