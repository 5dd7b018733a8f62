namespace ZoneFiveSoftware.Common.Data
{
    /// <summary>
    /// A value at a time offset (in seconds) from the start of a data series.
    /// </summary>
    public interface ITimeValueEntry<T>
    {
        uint ElapsedSeconds { get; }
        T Value { get; }
    }
}
