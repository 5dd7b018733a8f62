/*
 * Enumerates the kinds of swim stroke. Unspecified comes first, so it is the enum's default value.
 */
namespace ZoneFiveSoftware.Common.Data.Fitness
{
    public static class SwimStroke
    {
        public enum Type
        {
            Unspecified,
            Freestyle,
            Backstroke,
            Breaststroke,
            Butterfly,
            Drill,
            Mixed
        }
    }
}
