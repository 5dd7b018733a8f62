/*
 * A record type with no fields of its own.
 */
namespace ZoneFiveSoftware.BrareTia.Device.GarminAPI.FitFile
{
	public class DeviceData : IDataRecord
	{
	}
}
