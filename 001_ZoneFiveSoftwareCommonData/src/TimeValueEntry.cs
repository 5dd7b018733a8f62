/*
 * Stores one value with its offset in whole seconds from the start of a series. Nothing in the
 * class reassigns either field after construction, and the uint offset cannot go below zero.
 */
namespace ZoneFiveSoftware.Common.Data
{
    public class TimeValueEntry<T> : ITimeValueEntry<T>
    {
        public TimeValueEntry(uint elapsedSeconds, T value)
        {
            this.elapsedSeconds = elapsedSeconds;
            this.value = value;
        }

        #region ITimeValueEntry<T> Members

        public uint ElapsedSeconds
        {
            get { return elapsedSeconds; }
        }

        public T Value
        {
            get { return value; }
        }

        #endregion

        #region Fields
        private uint elapsedSeconds;
        private T value;
        #endregion
    }
}
