// Stand-in of the host program's plug-in API: only the members the plug-ins call.
using System.Windows.Forms;

namespace ZoneFiveSoftware.Common.Visuals
{
    /// <summary>
    /// A page of the host's settings window, supplied by a plug-in.
    /// </summary>
    public interface ISettingsPage
    {
        string Title { get; }
        Control CreatePageControl();
        void ThemeChanged(ITheme visualTheme);
    }
}
