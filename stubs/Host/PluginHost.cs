// Stand-in of the host program: finds the plug-ins, creates their classes and keeps their options.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using ZoneFiveSoftware.Common.Visuals;
using ZoneFiveSoftware.Common.Visuals.Fitness;

namespace BrareTia
{
    /// <summary>
    /// Creates every class of a plug-in assembly that implements IPlugin or one of the IExtend…
    /// interfaces (the classes may be internal), sets each plug-in's Application, and hands the
    /// plug-ins their options from the preferences file (ReadOptions) and back (WriteOptions).
    /// </summary>
    public class PluginHost
    {
        public static readonly string[] PluginAssemblyNames = new string[]
        {
            "ZoneFiveSoftware.BrareTia.Device.GarminAPI",
            "ZoneFiveSoftware.BrareTia.Weather.Wunderground",
            "ZoneFiveSoftware.BrareTia.OnlineSyncPlugin"
        };

        private static readonly Type[] extensionTypes = new Type[]
        {
            typeof(IPlugin), typeof(IExtendSettingsPages), typeof(IExtendDataImporters), typeof(IExtendWeatherProviders)
        };

        public PluginHost(IApplication application)
        {
            this.application = application;
        }

        /// <summary>
        /// Loads those of the plug-in assemblies that are in a folder.
        /// </summary>
        public void LoadFrom(string directory)
        {
            foreach (string name in PluginAssemblyNames)
            {
                string path = Path.Combine(directory, name + ".dll");
                if (File.Exists(path))
                    Load(Assembly.LoadFrom(path));
            }
        }

        /// <summary>
        /// Creates the assembly's plug-in classes first, then its other extension classes
        /// (one object per class, whatever it implements).
        /// </summary>
        public void Load(Assembly assembly)
        {
            List<Type> types = new List<Type>();
            foreach (Type type in assembly.GetTypes())
                if (type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && Array.Exists(extensionTypes, t => t.IsAssignableFrom(type)))
                    types.Add(type);
            types.Sort((a, b) => typeof(IPlugin).IsAssignableFrom(b).CompareTo(typeof(IPlugin).IsAssignableFrom(a)));

            foreach (Type type in types)
            {
                object instance = Activator.CreateInstance(type, true);
                if (instance is IPlugin)
                {
                    IPlugin plugin = (IPlugin)instance;
                    plugin.Application = application;
                    plugins.Add(plugin);
                }
                if (instance is IExtendSettingsPages)
                    settingsPageExtensions.Add((IExtendSettingsPages)instance);
                if (instance is IExtendDataImporters)
                    dataImporterExtensions.Add((IExtendDataImporters)instance);
                if (instance is IExtendWeatherProviders)
                    weatherProviderExtensions.Add((IExtendWeatherProviders)instance);
            }
        }

        #region What the plug-ins bring
        public IList<IPlugin> Plugins
        {
            get { return plugins; }
        }

        public IList<ISettingsPage> SettingsPages
        {
            get
            {
                List<ISettingsPage> pages = new List<ISettingsPage>();
                foreach (IExtendSettingsPages extension in settingsPageExtensions)
                    pages.AddRange(extension.SettingsPages);
                return pages;
            }
        }

        public IList<IFileImporter> FileImporters
        {
            get
            {
                List<IFileImporter> importers = new List<IFileImporter>();
                foreach (IExtendDataImporters extension in dataImporterExtensions)
                    importers.AddRange(extension.FileImporters);
                return importers;
            }
        }

        public IList<IWeatherProvider> WeatherProviders
        {
            get
            {
                List<IWeatherProvider> providers = new List<IWeatherProvider>();
                foreach (IExtendWeatherProviders extension in weatherProviderExtensions)
                    providers.AddRange(extension.WeatherProviders);
                return providers;
            }
        }

        /// <summary>
        /// The importer for a file, chosen by its extension; null if none fits.
        /// </summary>
        public IFileImporter FileImporterFor(string fileName)
        {
            string extension = Path.GetExtension(fileName).TrimStart('.');
            foreach (IFileImporter importer in FileImporters)
                if (string.Equals(importer.FileExtension, extension, StringComparison.OrdinalIgnoreCase))
                    return importer;
            return null;
        }
        #endregion

        #region Options
        /// <summary>
        /// Hands each plug-in its element of the preferences (an empty one the first time).
        /// </summary>
        public void ReadOptions(Preferences preferences)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(preferences.Document.NameTable);
            foreach (IPlugin plugin in plugins)
                plugin.ReadOptions(preferences.Document, nsmgr, preferences.PluginNode(plugin.Id));
        }

        /// <summary>
        /// Lets each plug-in write its options into a fresh element of the preferences.
        /// </summary>
        public void WriteOptions(Preferences preferences)
        {
            foreach (IPlugin plugin in plugins)
                plugin.WriteOptions(preferences.Document, preferences.NewPluginNode(plugin.Id));
        }
        #endregion

        private IApplication application;
        private List<IPlugin> plugins = new List<IPlugin>();
        private List<IExtendSettingsPages> settingsPageExtensions = new List<IExtendSettingsPages>();
        private List<IExtendDataImporters> dataImporterExtensions = new List<IExtendDataImporters>();
        private List<IExtendWeatherProviders> weatherProviderExtensions = new List<IExtendWeatherProviders>();
    }
}
