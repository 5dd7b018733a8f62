using System;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    public interface IAthlete
    {
        string Name { get; set; }
        float HeightCentimeters { get; set; }
        AthleteSex Sex { get; set; }
        DateTime? DateOfBirth { get; set; }
        IAthleteInfoEntries InfoEntries { get; }
    }
}
