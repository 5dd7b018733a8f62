// Stand-in of the host program's in-memory logbook: only what the plug-ins and the host window use.
using System;
using ZoneFiveSoftware.Common.Data.Fitness;

namespace BrareTia.Data
{
    public class Athlete : IAthlete
    {
        public Athlete()
        {
            Name = string.Empty;
            HeightCentimeters = float.NaN;
            Sex = AthleteSex.Undefined;
        }

        public string Name { get; set; }
        public float HeightCentimeters { get; private set; }
        public AthleteSex Sex { get; private set; }
        public DateTime? DateOfBirth { get; private set; }

        public IAthleteInfoEntries InfoEntries
        {
            get { return infoEntries; }
        }

        private AthleteInfoEntries infoEntries = new AthleteInfoEntries();
    }
}
