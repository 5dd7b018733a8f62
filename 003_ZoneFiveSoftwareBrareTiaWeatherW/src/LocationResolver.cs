/*
 * Turns a typed location into a forecast URL using LocationFinder, shows a message on error or no
 * match, and shows a picker dialog when several places match. On success it returns the URL and
 * rewrites the caller's location with the chosen place's name. On an error, no match or a
 * cancelled dialog it returns an empty string and leaves location as it was.
 */
using System.Windows.Forms;
using ZoneFiveSoftware.BrareTia.Weather.Wunderground;
using ZoneFiveSoftware.BrareTia.Weather.Wunderground.UI;
using ZoneFiveSoftware.Common.Visuals;

namespace ZoneFiveSoftware.BrareTia.Weather.Wunderground
{
  class LocationResolver
  {
    public static string ResolveLocation(ref string location)
    {
      try
      {
        LocationFinder finder = new LocationFinder();
        LocationFinder.FindLocationResult ret = finder.FindLocation(location);

        switch (ret)
        {
          case LocationFinder.FindLocationResult.Error:
            MessageDialog.Show(string.Format(ResourceLookup.LocationResolver_Message_ServerError_Text, finder.ErrorMessage));
            return "";
          case LocationFinder.FindLocationResult.Multiple:
            ResolveMultipleLocationsForm form = new ResolveMultipleLocationsForm();
            form.ThemeChanged(Plugin.Instance.Application.VisualTheme);
            form.Locations = finder.Locations;
            if (form.ShowDialog() == DialogResult.OK)
            {
              location = form.SelectedLocation;
              return form.SelectedLocationUrl;
            }
            return "";
          case LocationFinder.FindLocationResult.None:
            MessageDialog.Show(string.Format(ResourceLookup.LocationResolver_Message_LocationNotFound_Text, location));
            return "";
          case LocationFinder.FindLocationResult.One:
            LocationFinder.Location loc = finder.Locations[0];
            location = loc.Name;
            return loc.Url;
        }
      }
      catch (System.Exception e)
      {
        MessageDialog.Show(string.Format(ResourceLookup.LocationResolver_Message_ServerError_Text, e.Message));
        return "";
      }

      // Reached only when FindLocation returns a value the switch does not handle.
      return "";
    }

  }
}
