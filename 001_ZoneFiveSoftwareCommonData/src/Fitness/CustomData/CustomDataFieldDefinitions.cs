/*
 * Factory helpers that wrap a Type or a data type Guid in the custom data field type objects, plus
 * the id of the standard number data type.
 */
using System;

namespace ZoneFiveSoftware.Common.Data.Fitness.CustomData
{
    public static class CustomDataFieldDefinitions
    {
        public static class StandardDataTypes
        {
            public static readonly Guid NumberDataTypeId = new Guid("6e0f7115-6aa3-49ea-a855-966ce17317a1");
        }

        public static CustomDataFieldObjectType StandardObjectType(Type type)
        {
            return new CustomDataFieldObjectType(type);
        }

        /// <summary>
        /// Each call returns a new instance, even for the same id.
        /// </summary>
        public static CustomDataFieldDataType StandardDataType(Guid dataTypeId)
        {
            return new CustomDataFieldDataType(dataTypeId);
        }
    }
}
