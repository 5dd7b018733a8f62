// Stand-in of the host program's plug-in API: only the members the plug-ins call.
namespace ZoneFiveSoftware.Common.Visuals
{
    /// <summary>
    /// Handed by the host to long-running plug-in jobs (imports).
    /// </summary>
    public interface IJobMonitor
    {
    }
}
