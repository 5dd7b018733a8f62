using System.Drawing;

namespace ZoneFiveSoftware.BrareTia.Device.GarminAPI.Properties
{
	internal class Resources
	{
		// Placeholder: a blank 24 x 24 file icon
		internal static Bitmap Image_24_FileGarmin
		{
			get { return new Bitmap(24, 24); }
		}
	}
}
