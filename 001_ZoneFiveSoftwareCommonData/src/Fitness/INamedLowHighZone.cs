/*
 * A named zone lying between a Low and a High value.
 */
namespace ZoneFiveSoftware.Common.Data.Fitness
{
    public interface INamedLowHighZone
    {
        string Name { get; }
        float Low { get; }
        float High { get; }
    }
}
