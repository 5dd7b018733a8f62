using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using ZoneFiveSoftware.Common.Visuals;

namespace ZoneFiveSoftware.BrareTia.Weather.Wunderground
{
  class LocationFinder
  {
    public enum FindLocationResult
    {
      One,
      Multiple,
      None,
      Error
    }

    public class Location
    {
      public Location(string name, string url)
      {
        this.name = name;
        this.url = url;
      }

      public string Name
      {
        get { return name; }
      }
      public string Url
      {
        get { return url; }
      }

      private string name;
      private string url;
    }

    public IList<Location> Locations
    {
      get { return locations; }
    }

    /// <summary>
    /// Why the server could not be asked, after FindLocationResult.Error.
    /// </summary>
    public string ErrorMessage
    {
      get { return errorMessage; }
    }

    /// <summary>
    /// Ask the wunderground search for the location. A single match answers with
    /// its forecast page, several matches with a list of links to their forecast pages.
    /// </summary>
    public FindLocationResult FindLocation(string location)
    {
      locations.Clear();
      string url = SearchUrl + HttpUtility.UrlEncode(location);

      string html;
      Uri pageUrl;
      try
      {
        HttpWebRequest request = ConnectionUtils.CreateHttpWebRequest(url, 30);
        using (WebResponse response = request.GetResponse())
        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
        {
          pageUrl = response.ResponseUri;
          html = reader.ReadToEnd();
        }
      }
      catch (WebException e)
      {
        errorMessage = e.Message;
        return FindLocationResult.Error;
      }

      // The one match: its forecast page, named in its heading
      if (html.Contains(WeatherService.htmlTags.Start_5Day))
      {
        Match name = Regex.Match(html, htmlTags.Name);
        locations.Add(new Location(name.Success ? HttpUtility.HtmlDecode(name.Groups[1].Value) : location, url));
        return FindLocationResult.One;
      }

      // Several matches: links to their forecast pages
      int startResults = html.IndexOf(htmlTags.Start_Results);
      if (startResults != -1)
      {
        foreach (Match link in Regex.Matches(html.Substring(startResults), htmlTags.Result))
        {
          locations.Add(new Location(HttpUtility.HtmlDecode(link.Groups[2].Value),
            new Uri(pageUrl, HttpUtility.HtmlDecode(link.Groups[1].Value)).ToString()));
        }
      }

      return locations.Count > 0 ? FindLocationResult.Multiple : FindLocationResult.None;
    }

    /// <summary>
    /// The search address under the site's base address.
    /// </summary>
    private static string SearchUrl
    {
      get { return WeatherService.ServiceUrl.TrimEnd('/') + "/cgi-bin/findweather/getForecast?query="; }
    }

    class htmlTags
    {
      public static string Name = "<h1>(.*?)</h1>";
      public static string Start_Results = "<ul id=\"results\">";
      public static string Result = "<li><a href=\"(.*?)\">(.*?)</a></li>";
    }

    private IList<Location> locations = new List<Location>();
    private string errorMessage = "";
  }
}
