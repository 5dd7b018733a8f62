using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Threading;
using ZoneFiveSoftware.Common.Data.Fitness;

namespace ZoneFiveSoftware.BrareTia.Weather.Wunderground.Database
{
  /// <summary>
  /// Maps forecast URLs to cache files under RootFolder and holds the forecast for
  /// Plugin.Instance.ServerUrl. locationRegistry doubles as the lock for the registry and for
  /// forecast.
  /// </summary>
  class WeatherDatabase
  {

    private const string RegistryName = "Locations.xml";

    private IDictionary<string, string> locationRegistry = new Dictionary<string, string>();
    /// <summary>
    /// Null until loaded. It is only ever replaced with data for the current ServerUrl.
    /// </summary>
    private IDictionary<DateTime, DayForecastInfo> forecast;
    /// <summary>
    /// The cache root folder. Create it if not exists.
    /// </summary>
    private string rootFolder;

    public WeatherDatabase()
    {
      ReadLocationRegistry();
    }

    /// <summary>
    /// Try to start a download for a given URL. If the data does not
    /// exist in the database, it will be added. If the data exists in the database,
    /// but is outdated, this procedure will update it. If the database contains some
    /// recent data for the location, nothing will happen.
    /// 
    /// This procedure returns immediately, a worker thread will be started to 
    /// to downloads.
    /// </summary>
    public void StartForecastDownload(string url)
    {
      // An empty url starts no download.
      if (url.Length == 0)
      {
        return;
      }

      // The lock covers choosing a filename and writing the registry. The download itself runs
      // later on a pool thread, outside this lock.
      lock (locationRegistry)
      {
        string filename = GetFilenameForUrl(url);
        ThreadPool.QueueUserWorkItem(new WaitCallback(DownloadForecastWorker), 
          new KeyValuePair<String, String>(url, Path.Combine(RootFolder, filename)));
      }
    }

    /// <summary>
    /// Check if there is data for some url for the specified date. Since this call
    /// can never block, it can also return no data in the event of network access.
    /// </summary>
    public DayForecastInfo ForecastForDay(DateTime time)
    {
      // With no server URL there is no forecast, and null is returned.
      if (Plugin.Instance.ServerUrl.Length == 0)
      {
        return null;
      }

      lock (locationRegistry)
      {
        // open database if not opened
        if (forecast == null)
        {
          // Loaded lazily for the current URL. An unregistered URL leaves forecast null until a
          // download completes.
          if (locationRegistry.ContainsKey(Plugin.Instance.ServerUrl))
          {
            ReadForecastForLocation(Plugin.Instance.ServerUrl,
              Path.Combine(RootFolder, locationRegistry[Plugin.Instance.ServerUrl]));
          }
        }

        if (forecast != null)
        {
          // Keys hold dates without a time part, so the time is stripped before the lookup.
          DateTime dayOnly = time.Date;
          if (forecast.ContainsKey(dayOnly))
          {
            return forecast[dayOnly];
          }
        }

        return null;
      }
    }

    /// <summary>
    /// Get filename for the specified url. This method tries to resolve
    /// duplicate names, and will add the name to the location registry
    /// if it did not exist.
    /// 
    /// This function assumes caller already has a lock on the database.
    /// </summary>
    private string GetFilenameForUrl(string url)
    {
      if (!locationRegistry.ContainsKey(url))
      {
        // try to remove html part
        string simple = url.Replace(".html", "");
        // This must run after the ".html" removal, otherwise a stray "l" would remain.
        simple = simple.Replace(".htm", "");
        string searchfor = "getForecast?query=";

        int idx = simple.IndexOf(searchfor);
        if (idx == -1)
        {
          searchfor = "wunderground.com/";
          idx = simple.IndexOf(searchfor);
        }
        if (idx == -1)
        {
          searchfor = "http://";
          idx = simple.IndexOf(searchfor);
        }

        if (idx != -1)
        {
          simple = simple.Substring(idx + searchfor.Length);
        }

        // remove stuff
        simple = simple.Replace("%2c", "");
        // Characters not allowed in Windows file names, plus '&' and '.', become '-' so the name
        // is a single file in RootFolder.
        char[] removeChars = new char[] { '+', '\\', '/', ':', '*', '?', '\"', '<', '>', '|', '&', '.' };
        foreach (char c in removeChars)
        {
          simple = simple.Replace(c, '-');
        }

        // check for duplicate
        int counter = 1;
        string baseName = simple;
        simple = simple + ".xml";

        // if this filename is already in the registry, create
        // new names until needed.
        bool duplicate = false;
        foreach (string f in locationRegistry.Values)
        {
          if (simple == f)
          {
            duplicate = true;
            break;
          }
        }

        // If "A.xml" is taken, "A1.xml", "A2.xml" and so on are tried until a free name is found.
        while (duplicate)
        {
          // try new file name
          simple = baseName + counter + ".xml";
          duplicate = false;
          foreach (string f in locationRegistry.Values)
          {
            if (simple == f)
            {
              duplicate = true;
              break;
            }
          }
          counter++;
        }

        // now we have a unique filename
        locationRegistry.Add(url, simple);
        // The registry file is rewritten for every new URL. An I/O exception here reaches the
        // caller.
        WriteLocationRegistry();
      }

      return locationRegistry[url];
    }

    private string RootFolder
    {
      get
      {
        // Resolved once under CommonApplicationData and created when absent.
        if (rootFolder == null)
        {
          string appData = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
          rootFolder = Path.Combine(appData, Plugin.DatabaseRoot);
          if (!Directory.Exists(rootFolder))
          {
            Directory.CreateDirectory(rootFolder);
          }
        }
        return rootFolder;
      }
    }

    private void ReadLocationRegistry()
    {
      try
      {
        string filename = Path.Combine(RootFolder, RegistryName);
        if (!File.Exists(filename))
        {
          // worst case is that download is just run again for all locations
          return;
        }

        // Read the registry
        XmlDocument doc = new XmlDocument();
        doc.XmlResolver = null;
        doc.Load(filename);
        XmlElement root = doc.DocumentElement;
        // Create a namespace manager so we can read the rootnode
        XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
        nsmgr.AddNamespace("ns", Plugin.Namespace);

        XmlNodeList locations = root.SelectNodes("ns:Locations/ns:Location", nsmgr);

        lock (locationRegistry)
        {
          foreach (XmlElement location in locations)
          {
            // This xmlTags is WeatherDatabase's nested class, not the one in LocationData.
            string url = location.GetAttribute(xmlTags.url);
            string fileName = location.GetAttribute(xmlTags.filename);
            // For duplicate URLs in the file, the first one wins.
            if (!locationRegistry.ContainsKey(url))
            {
              locationRegistry.Add(url, fileName);
            }
          }
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// Callers must hold the lock on locationRegistry. Exceptions are not caught here.
    /// </summary>
    private void WriteLocationRegistry()
    {
      string filename = Path.Combine(RootFolder, RegistryName);

      Directory.CreateDirectory(Path.GetDirectoryName(filename));
      XmlDocument doc = new XmlDocument();
      // Write down the XMLDeclaration
      XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
      doc.InsertBefore(xmldecl, doc.DocumentElement);

      // Create the root element
      XmlElement root = doc.CreateElement(xmlTags.rootElement);
      root.SetAttribute("xmlns", Plugin.Namespace);
      XmlElement locations = doc.CreateElement(xmlTags.Locations);
      root.AppendChild(locations);

      foreach (KeyValuePair<String, String> kvp in locationRegistry)
      {
        XmlElement location = doc.CreateElement(xmlTags.Location);
        locations.AppendChild(location);
        location.SetAttribute(xmlTags.url, kvp.Key);
        location.SetAttribute(xmlTags.filename, kvp.Value);
      }

      doc.AppendChild(root);

      doc.Save(filename);
    }

    /// <summary>
    /// Runs on a thread-pool thread. Every exception is swallowed because an unhandled one on a
    /// pool thread ends the process.
    /// </summary>
    private void DownloadForecastWorker(object state)
    {
      KeyValuePair<string, string> urlAndFilename = (KeyValuePair<string, string>)state;

      try
      {
        DownloadForecast(urlAndFilename.Key, urlAndFilename.Value);
      }
      catch (Exception)
      {
      }
    }

    private void DownloadForecast(string url, string filename)
    {
      IDictionary<DateTime, DayForecastInfo> result = WeatherService.FetchForecast(url);

      // The merge keeps 90 days of history in the location file.
      LocationData.Write(filename, result, 90);
      // Reloading from disk lets the in-memory forecast include the merged older days as well as
      // the new ones.
      ReadForecastForLocation(url, filename);
    }

    private void ReadForecastForLocation(string url, string filename)
    {
      IDictionary<DateTime, DayForecastInfo> forecast = LocationData.Read(filename);

      lock (locationRegistry)
      {
        // Installed only if this URL is still the current server. A download for another location
        // only updates its own file.
        if (Plugin.Instance.ServerUrl == url)
        {
          this.forecast = forecast;
        }
      }
    }


    /// <summary>
    /// Container for all xml location registry tags that are used.
    /// </summary>
    class xmlTags
    {
      public const string rootElement = "WeatherDatabaseRegistry";
      public const string url = "url";
      public const string filename = "filename";
      public const string Locations = "Locations";
      public const string Location = "Location";
    }

  }
}
