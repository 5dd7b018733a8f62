/*
 * Looks up a sport's icon and display name in the plugin resources, keyed by the sport name with
 * spaces removed and colons turned into underscores, e.g. "Walking: Hiking" becomes
 * "Walking_Hiking". SportImage returns null when no bitmap resource matches.
 */
using System;
using System.Text;
using System.Drawing;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin
{
    public class Sports
    {
        public static Bitmap SportImage(string sport) {
            sport = sport.Replace(" ", "");
            sport = sport.Replace(':', '_');
            object image = Properties.Resources.ResourceManager.GetObject("Sport_Icon_" + sport, Properties.Resources.Culture);
            return image as Bitmap;
        }

        public static string SportName(string sport) {
            string resName = sport.Replace(" ", "");
            resName = resName.Replace(':', '_');

            string name = Properties.Resources.ResourceManager.GetString("Category_Name_" + resName, Properties.Resources.Culture);
            // A missing or empty resource string falls back to the sport name as given.
            if (name == null || name.Length == 0) {
                return sport;
            }
            return name;
        }
    }
}
