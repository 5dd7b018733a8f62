// Stand-in of the host program's in-memory logbook: only what the plug-ins and the host window use.
using System;
using System.Collections;
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Data.Fitness.CustomData;

namespace BrareTia.Data
{
    public class CustomDataFieldDefinitionList : ICustomDataFieldDefinitions
    {
        public ICustomDataFieldDefinition Add(Guid id, CustomDataFieldObjectType objectType, CustomDataFieldDataType dataType, string name)
        {
            // Unlike the host's own list, this stub drops the name, object type and data type.
            CustomDataFieldDefinition definition = new CustomDataFieldDefinition(id);
            definitions.Add(definition);
            return definition;
        }

        public IEnumerator<ICustomDataFieldDefinition> GetEnumerator()
        {
            return definitions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private List<ICustomDataFieldDefinition> definitions = new List<ICustomDataFieldDefinition>();
    }
}
