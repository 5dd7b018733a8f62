/*
 * A time series of float values. It adds no members of its own.
 */
namespace ZoneFiveSoftware.Common.Data
{
    public interface INumericTimeDataSeries : ITimeDataSeries<float>
    {
    }
}
