// Stand-in of the host program's in-memory logbook: only what the plug-ins and the host window use.
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Data.Fitness;

namespace BrareTia.Data
{
    public class ZoneCategory : IZoneCategory
    {
        public ZoneCategory(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        public IEnumerable<INamedLowHighZone> Zones
        {
            get { return zones; }
        }

        public void AddZone(string name, float low, float high)
        {
            zones.Add(new NamedLowHighZone(name, low, high));
        }

        private List<INamedLowHighZone> zones = new List<INamedLowHighZone>();
    }
}
