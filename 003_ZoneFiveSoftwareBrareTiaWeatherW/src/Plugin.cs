/*
 * Registers one weather provider with the host and holds the state that provider reads: a server
 * URL and a forecast database. The URL can be set through the ServerUrl property or read from
 * saved options, and in both cases it starts a forecast download for that URL. WeatherProvider
 * reaches this state through the static Instance, so the plugin must be constructed first.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using ZoneFiveSoftware.Common.Visuals;
using ZoneFiveSoftware.Common.Visuals.Fitness;
using System.IO;

namespace ZoneFiveSoftware.BrareTia.Weather.Wunderground
{
  class Plugin : IPlugin, IExtendWeatherProviders
  {
    public                  Plugin()
    {
      // Instance points at the most recently constructed plugin, and WeatherProvider reads it, so
      // it stays null until a plugin is constructed.
      instance = this;
      weatherProviders = new IWeatherProvider[] {new WeatherProvider()};
    }
    static                  Plugin()
    {
    }
    public Guid Id
    {
      get { return new Guid("f1e0c349-7a14-44e6-a86b-cbf6b0ad869e"); }
    }
    public IApplication Application
    {
      get { return application; }
      set { application = value; }
    }

    public String Name
    {
      get { return "BrareTia World Weather Provider"; }
    }
    public String Version
    {
      get { return GetType().Assembly.GetName().Version.ToString(3); }
    }

    public static Plugin Instance
    {
      get { return instance; }
    }

    public IList<IWeatherProvider> WeatherProviders
    {
      get { return weatherProviders; }
    }

    public String ServerUrl
    {
      get { return serverUrl; }
      set
      {
        // Only a changed URL restarts the download, so assigning the current value again does
        // nothing.
        if (serverUrl != value)
        {
          serverUrl = value;
          database.StartForecastDownload(serverUrl);
        }
      }
    }

    public Database.WeatherDatabase Database
    {
      get { return database; }
    }

    internal                static String DatabaseRoot
    {
      get
      {
        // The path is built once and cached, giving the relative path
        // ZoneFiveSoftware/BrareTia/3/Weather/WUData with the platform's separator.
        return databaseRoot ?? (databaseRoot = Path.Combine("ZoneFiveSoftware",
          Path.Combine("BrareTia", Path.Combine("3", Path.Combine("Weather", "WUData")))));
      }
    }

    internal const string Namespace = "urn:uuid:D0EB2ED5-49B6-44e3-B13C-CF15BE7DD7DD";

    private class xmlTags
    {
      public const string url = "url";
    }

    public void ReadOptions(XmlDocument xmlDoc, XmlNamespaceManager nsmgr, XmlElement pluginNode)
    {
      // This writes the field directly and skips the setter's change check, so the download starts
      // here even when the URL is empty or unchanged.
      serverUrl = pluginNode.GetAttribute(xmlTags.url);

      //Start the database download
      database.StartForecastDownload(serverUrl);
    }

    public void WriteOptions(XmlDocument xmlDoc, XmlElement pluginNode)
    {
      // An empty URL writes no attribute, so ReadOptions reads the missing attribute back as an
      // empty string.
      if (serverUrl.Length > 0)
        pluginNode.SetAttribute(xmlTags.url, serverUrl);
    }

    private static Plugin instance;
    Database.WeatherDatabase database = new Database.WeatherDatabase();
    private IApplication application;
    private IList<IWeatherProvider> weatherProviders;
    private static String databaseRoot;
    private String serverUrl = "";
  }
}
