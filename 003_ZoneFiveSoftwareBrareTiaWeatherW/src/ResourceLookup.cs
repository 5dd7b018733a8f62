using System.Globalization;

namespace ZoneFiveSoftware.BrareTia.Weather.Wunderground
{
  /// <summary>
  /// The plug-in's texts in the user's language. All languages are in one resource set,
  /// each entry's name prefixed with its culture (de_..., zh_CN_...); the plain name is the fallback.
  /// </summary>
  class ResourceLookup
  {
    public static string LocationResolver_Message_LocationNotFound_Text
    {
      get { return GetString("LocationResolver_Message_LocationNotFound_Text"); }
    }
    public static string LocationResolver_Message_ServerError_Text
    {
      get { return GetString("LocationResolver_Message_ServerError_Text"); }
    }
    public static string UI_ResolveMultipleLocationsForm_labelExplanation_Text
    {
      get { return GetString("UI_ResolveMultipleLocationsForm_labelExplanation_Text"); }
    }
    public static string UI_ResolveMultipleLocationsForm_Title
    {
      get { return GetString("UI_ResolveMultipleLocationsForm_Title"); }
    }

    private static string GetString(string key)
    {
      for (CultureInfo ci = CultureInfo.CurrentUICulture; ci.Name.Length > 0; ci = ci.Parent)
      {
        string text = Properties.Resources.ResourceManager.GetString(ci.Name.Replace('-', '_') + "_" + key, Properties.Resources.Culture);
        if (text != null)
          return text;
      }
      return Properties.Resources.ResourceManager.GetString(key, Properties.Resources.Culture);
    }
  }
}
