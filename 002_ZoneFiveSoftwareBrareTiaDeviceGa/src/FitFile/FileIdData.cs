/*
 * Holds a manufacturer code. Unlike the record classes, it is not an IDataRecord.
 */
namespace ZoneFiveSoftware.BrareTia.Device.GarminAPI.FitFile
{
	public class FileIdData
	{
		public ushort Manufacturer;
	}
}
