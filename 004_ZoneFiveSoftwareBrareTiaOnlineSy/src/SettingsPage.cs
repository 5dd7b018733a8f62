using System;
using System.Windows.Forms;
using ZoneFiveSoftware.Common.Visuals;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin
{
    /// <summary>
    /// The plug-in's page in the host's settings: the account, the sync and the categories' sport and sharing.
    /// </summary>
    class SettingsPage : ISettingsPage
    {
        private SettingsPageControl control = null;
        private ITheme theme = null;

        #region ISettingsPage Members

        public string Title
        {
            get { return ResourceLookup.UI_Text_SettingsPageTitle; }
        }

        public Control CreatePageControl()
        {
            control = new SettingsPageControl();
            control.ThemeChanged(theme);
            return control;
        }

        public void ThemeChanged(ITheme visualTheme)
        {
            theme = visualTheme;
            if (control != null && !control.IsDisposed)
                control.ThemeChanged(visualTheme);
        }

        #endregion
    }
}
