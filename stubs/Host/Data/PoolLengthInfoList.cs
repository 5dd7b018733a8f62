// Stand-in of the host program's in-memory logbook: only what the plug-ins and the host window use.
using System;
using System.Collections;
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Data.Fitness;

namespace BrareTia.Data
{
    public class PoolLengthInfoList : ILapPoolLengths
    {
        public int Count
        {
            get { return poolLengths.Count; }
        }

        public IPoolLengthInfo this[int index]
        {
            get { return poolLengths[index]; }
        }

        public IPoolLengthInfo Add(DateTime startTime, TimeSpan totalTime)
        {
            PoolLengthInfo poolLength = new PoolLengthInfo(startTime, totalTime);
            poolLengths.Add(poolLength);
            return poolLength;
        }

        public IEnumerator<IPoolLengthInfo> GetEnumerator()
        {
            return poolLengths.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private List<IPoolLengthInfo> poolLengths = new List<IPoolLengthInfo>();
    }
}
