/*
 * Identifies the plug-in to the host through IPlugin: a fixed Guid, a display name, and a version
 * read from its assembly. The host sets Application. Each constructor call overwrites the static
 * instance, so Instance returns the last Plugin built, or null before any.
 */
using System;
using System.Xml;
using ZoneFiveSoftware.Common.Visuals;
using ZoneFiveSoftware.Common.Visuals.Fitness;

namespace ZoneFiveSoftware.BrareTia.Device.GarminAPI
{
	class Plugin : IPlugin
	{
		private static Plugin instance;
		private IApplication application;

		public Plugin()
		{
			instance = this;
		}

		public static Plugin Instance
		{
			get { return instance; }
		}

		#region IPlugin Members

		public Guid Id
		{
			get { return new Guid("d2d4b6d3-4f6c-4b8e-9a0c-5c3f1e2a7b90"); }
		}

		public IApplication Application
		{
			get { return application; }
			set { application = value; }
		}

		public string Name
		{
			get { return "Garmin FIT Device Plugin"; }
		}

		public string Version
		{
			get { return GetType().Assembly.GetName().Version.ToString(3); }
		}

		public void ReadOptions(XmlDocument xmlDoc, XmlNamespaceManager nsmgr, XmlElement pluginNode)
		{
		}

		public void WriteOptions(XmlDocument xmlDoc, XmlElement pluginNode)
		{
		}

		#endregion
	}
}
