/*
 * A marker with no members, letting unlike record classes share one Records list.
 */
namespace ZoneFiveSoftware.BrareTia.Device.GarminAPI.FitFile
{
	public interface IDataRecord
	{
	}
}
