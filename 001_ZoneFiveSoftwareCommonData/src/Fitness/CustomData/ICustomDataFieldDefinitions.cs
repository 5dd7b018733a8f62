using System;
using System.Collections.Generic;

namespace ZoneFiveSoftware.Common.Data.Fitness.CustomData
{
    /// <summary>
    /// The custom data fields defined in a logbook.
    /// </summary>
    public interface ICustomDataFieldDefinitions : IEnumerable<ICustomDataFieldDefinition>
    {
        ICustomDataFieldDefinition Add(Guid id, CustomDataFieldObjectType objectType, CustomDataFieldDataType dataType, string name);
    }
}
