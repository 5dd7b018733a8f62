// Stand-in of the host program's in-memory logbook: only what the plug-ins and the host window use.
using System;
using ZoneFiveSoftware.Common.Data.Fitness.CustomData;

namespace BrareTia.Data
{
    public class CustomDataFieldDefinition : ICustomDataFieldDefinition
    {
        public CustomDataFieldDefinition(Guid id, CustomDataFieldObjectType objectType, CustomDataFieldDataType dataType, string name)
        {
            Id = id;
            ObjectType = objectType;
            DataType = dataType;
            Name = name;
            Options = string.Empty;
        }

        public Guid Id { get; private set; }
        public string Name { get; set; }
        public CustomDataFieldObjectType ObjectType { get; private set; }
        public CustomDataFieldDataType DataType { get; private set; }
        public CustomDataFieldGroupAggregation.AggregationType GroupAggregation { get; set; }
        public string Options { get; set; }
    }
}
