using System;

namespace ZoneFiveSoftware.Common.Data.Fitness.CustomData
{
    /// <summary>
    /// The kind of logbook item (activity, athlete entry, ...) a custom data field belongs to.
    /// </summary>
    public class CustomDataFieldObjectType
    {
        public CustomDataFieldObjectType(Type type)
        {
            this.type = type;
        }

        public Type Type
        {
            get { return type; }
        }

        private Type type;
    }
}
