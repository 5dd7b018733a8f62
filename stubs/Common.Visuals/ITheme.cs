// Stand-in of the host program's plug-in API: only the members the plug-ins call.
using System.Drawing;

namespace ZoneFiveSoftware.Common.Visuals
{
    /// <summary>
    /// The host's colour theme, handed to plug-in controls through ThemeChanged.
    /// </summary>
    public interface ITheme
    {
        Color Window { get; }
        Color WindowText { get; }
        Color Control { get; }
        Color ControlText { get; }
        Color Border { get; }
        Color Selected { get; }
    }
}
