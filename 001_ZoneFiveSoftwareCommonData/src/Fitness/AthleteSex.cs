/*
 * Athlete sex values; Undefined, as the first member, is the enum's default.
 */
namespace ZoneFiveSoftware.Common.Data.Fitness
{
    public enum AthleteSex
    {
        Undefined,
        Female,
        Male
    }
}
