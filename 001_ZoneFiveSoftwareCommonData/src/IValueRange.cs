/*
 * A range given by Lower and Upper values of one type.
 */
namespace ZoneFiveSoftware.Common.Data
{
    public interface IValueRange<T>
    {
        T Lower { get; }
        T Upper { get; }
    }
}
