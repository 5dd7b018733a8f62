// Stand-in of the host program's in-memory logbook: only what the plug-ins and the host window use.
using System;
using ZoneFiveSoftware.Common.Data.Fitness.CustomData;

namespace BrareTia.Data
{
    public class CustomDataFieldDefinition : ICustomDataFieldDefinition
    {
        public CustomDataFieldDefinition(Guid id)
        {
            Id = id;
            Options = string.Empty;
        }

        public Guid Id { get; private set; }
        public CustomDataFieldGroupAggregation.AggregationType GroupAggregation { get; set; }
        public string Options { get; set; }
    }
}
