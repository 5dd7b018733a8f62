/*
 * Presents the plug-in to the host through IPlugin, with a fixed Id, a name and the assembly
 * version. It keeps the IApplication the host assigns and publishes itself in the static Instance
 * when constructed. Reading options triggers a Synchronizer refresh, and writing options stores
 * nothing.
 */
using System;
using System.Xml;

using ZoneFiveSoftware.Common.Visuals.Fitness;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin
{
    class Plugin : IPlugin
    {
        public Plugin()
        {
            // Each construction overwrites the static, so Instance points to the most recently
            // created plug-in and stays null until the first one exists.
            instance = this;
        }

        #region IPlugin Members

        /// <summary>
        /// Also the key of the plug-in's extension data in the logbook.
        /// </summary>
        public Guid Id
        {
            get { return new Guid("5c7a3e61-2b8d-4f0e-9a47-d1c06b3f8e25"); }
        }

        public IApplication Application
        {
            get { return application; }
            set { application = value; }
        }

        public string Name
        {
            get { return "BrareTia Online Sync"; }
        }

        public string Version
        {
            get { return GetType().Assembly.GetName().Version.ToString(3); }
        }

        public void ReadOptions(XmlDocument xmlDoc, XmlNamespaceManager nsmgr, XmlElement pluginNode)
        {
            // the sync settings are kept per logbook (SyncInfo), not in the options
            Synchronizer.Instance.Refresh();
        }

        public void WriteOptions(XmlDocument xmlDoc, XmlElement pluginNode)
        {
        }

        #endregion

        public static Plugin Instance
        {
            get { return instance; }
        }

        private static Plugin instance;
        private IApplication application;
    }
}
