/*
 * Athlete profile: an editable name, read-only height, sex and nullable birth date, plus info
 * entries.
 */
using System;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    public interface IAthlete
    {
        string Name { get; set; }
        float HeightCentimeters { get; }
        AthleteSex Sex { get; }
        DateTime? DateOfBirth { get; }
        IAthleteInfoEntries InfoEntries { get; }
    }
}
