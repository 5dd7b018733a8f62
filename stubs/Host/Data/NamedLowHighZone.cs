// Stand-in of the host program's in-memory logbook: only what the plug-ins and the host window use.
using ZoneFiveSoftware.Common.Data.Fitness;

namespace BrareTia.Data
{
    public class NamedLowHighZone : INamedLowHighZone
    {
        public NamedLowHighZone(string name, float low, float high)
        {
            Name = name;
            Low = low;
            High = high;
        }

        public string Name { get; private set; }
        public float Low { get; private set; }
        public float High { get; private set; }
    }
}
