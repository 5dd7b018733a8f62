using System;
using System.IO;
using System.Linq;
using BrareTia;
using Xunit;
using ZoneFiveSoftware.Common.Visuals.Fitness;

namespace Tests
{
    /// <summary>
    /// The stand-in host finding the plug-ins and keeping their options.
    /// Not in parallel: creating a plug-in replaces its static Plugin.Instance, which the other collections use.
    /// </summary>
    [CollectionDefinition("Host", DisableParallelization = true)]
    public class HostCollection
    {
    }

    [Collection("Host")]
    public class HostTests
    {
        private static readonly Guid WeatherPluginId = new Guid("f1e0c349-7a14-44e6-a86b-cbf6b0ad869e");

        private static PluginHost LoadPlugins(HostApplication app)
        {
            PluginHost host = new PluginHost(app);
            host.LoadFrom(AppDomain.CurrentDomain.BaseDirectory);
            return host;
        }

        [Fact]
        public void CreatesEachPluginsClassesFromTheAssembliesBesideIt()
        {
            HostApplication app = new HostApplication();
            PluginHost host = LoadPlugins(app);

            Assert.Equal(PluginHost.PluginAssemblyNames, host.Plugins.Select(p => p.GetType().Assembly.GetName().Name));
            Assert.All(host.Plugins, p => Assert.Same(app, p.Application));
            Assert.Equal("fit", host.FileImporterFor(Path.Combine("a.b", "ride.FIT")).FileExtension);
            Assert.Null(host.FileImporterFor("ride.gpx"));
            Assert.Equal(new Guid("6080c4da-fa66-4683-a2d3-62e1a7228ebe"), host.WeatherProviders.Single().Id);
            Assert.NotNull(host.SettingsPages.Single().CreatePageControl());
        }

        [Fact]
        public void GivesEachPluginAtStartTheOptionsItWroteAtExit()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            string url = "http://127.0.0.1:9/cgi-bin/findweather/getForecast?query=Nowhere";
            try
            {
                Preferences preferences = new Preferences(path);
                preferences.PluginNode(WeatherPluginId).SetAttribute("url", url);
                PluginHost first = LoadPlugins(new HostApplication());
                first.ReadOptions(preferences);
                first.WriteOptions(preferences);
                preferences.Save();

                PluginHost second = LoadPlugins(new HostApplication());
                second.ReadOptions(new Preferences(path));
                IPlugin weather = second.Plugins.Single(p => p.Id == WeatherPluginId);
                Assert.Equal(url, weather.GetType().GetProperty("ServerUrl").GetValue(weather));
                Assert.Equal(3, new Preferences(path).Document.SelectNodes("/Preferences/Plugins/Plugin").Count);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
