/*
 * Base for items with a string ReferenceId; IActivity extends it.
 */
namespace ZoneFiveSoftware.Common.Data.Fitness
{
    public interface IGPSRouteItem
    {
        string ReferenceId { get; }
    }
}
