/*
 * A set of named low-high zones, exposed only for enumeration.
 */
using System.Collections.Generic;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    public interface IZoneCategory
    {
        IEnumerable<INamedLowHighZone> Zones { get; }
    }
}
