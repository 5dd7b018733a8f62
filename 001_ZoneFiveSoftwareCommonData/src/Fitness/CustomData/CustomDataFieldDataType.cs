using System;

namespace ZoneFiveSoftware.Common.Data.Fitness.CustomData
{
    /// <summary>
    /// The kind of value (number, text, ...) a custom data field holds.
    /// </summary>
    public class CustomDataFieldDataType
    {
        public CustomDataFieldDataType(Guid id)
        {
            this.id = id;
        }

        public Guid Id
        {
            get { return id; }
        }

        private Guid id;
    }
}
