// Stand-in of the host program: the application object the plug-ins see as IApplication.
using System.Windows.Forms;
using BrareTia.Data;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Visuals;
using ZoneFiveSoftware.Common.Visuals.Fitness;

namespace BrareTia
{
    public class HostApplication : IApplication
    {
        public HostApplication()
        {
            ActivityInfoCache.Instance.Options = activityInfoOptions;
        }

        public ILogbook Logbook
        {
            get { return logbook; }
        }

        public Form MainWindow { get; set; }

        public ITheme VisualTheme
        {
            get { return visualTheme; }
        }

        public ISystemPreferences SystemPreferences
        {
            get { return systemPreferences; }
        }

        public IDisplayOptions DisplayOptions
        {
            get { return displayOptions; }
        }

        private Logbook logbook = new Logbook();
        private VisualTheme visualTheme = new VisualTheme();
        private SystemPreferences systemPreferences = new SystemPreferences();
        private DisplayOptions displayOptions = new DisplayOptions();
        private ActivityInfoOptions activityInfoOptions = new ActivityInfoOptions();
    }
}
