/*
 * Supplies the plugin's settings pages to the host, creating one SettingsPage on the first request
 * and returning that same list afterwards.
 */
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Visuals.Fitness;
using ZoneFiveSoftware.Common.Visuals;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin
{
    class ExtendSettingsPages : IExtendSettingsPages
    {
        /// <summary>
        /// Static, so the page list and its single page are shared by every instance of this class.
        /// </summary>
        private static IList<ISettingsPage> pages = null;
        private static SettingsPage settingsPage;

        #region IExtendSettingsPages interface
        public IList<ISettingsPage> SettingsPages
        {
            get
            {
                LoadPages();
                return pages;
            }
        }
        #endregion

        private void LoadPages()
        {
            if (pages != null)
            {
                return;
            }
            settingsPage = new SettingsPage();
            pages = new List<ISettingsPage>();
            pages.Add(settingsPage);
        }

    }
}
