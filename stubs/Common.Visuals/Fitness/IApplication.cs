// Stand-in of the host program's plug-in API: only the members the plug-ins call.
using System.Windows.Forms;
using ZoneFiveSoftware.Common.Data.Fitness;

namespace ZoneFiveSoftware.Common.Visuals.Fitness
{
    /// <summary>
    /// The host program as the plug-ins see it.
    /// </summary>
    public interface IApplication
    {
        ILogbook Logbook { get; }
        Form MainWindow { get; }
        ITheme VisualTheme { get; }
        ISystemPreferences SystemPreferences { get; }
        IDisplayOptions DisplayOptions { get; }
    }

    public interface IDisplayOptions
    {
        /// <summary>
        /// The zone category used for climbs, or null.
        /// </summary>
        IZoneCategory SelectedClimbZone { get; }
    }
}
