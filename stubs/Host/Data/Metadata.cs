// Stand-in of the host program's in-memory logbook: only what the plug-ins and the host window use.
using System;
using ZoneFiveSoftware.Common.Data.Fitness;

namespace BrareTia.Data
{
    public class Metadata : IMetadata
    {
        public Metadata()
        {
            Modified = DateTime.UtcNow;
        }

        public DateTime Modified { get; set; }
    }
}
