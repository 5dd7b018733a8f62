using System;
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Data.Fitness.CustomData;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    public interface ILogbook
    {
        bool ReadOnly { get; }
        ILogbookActivities Activities { get; }
        ILogbookEquipment Equipment { get; }
        IList<IActivityCategory> ActivityCategories { get; }
        IAthlete Athlete { get; }
        ICustomDataFieldDefinitions CustomDataFieldDefinitions { get; }

        /// <summary>
        /// Data a plug-in keeps with the logbook, under the plug-in's id; null if none.
        /// </summary>
        byte[] GetExtensionData(Guid id);
        void SetExtensionData(Guid id, byte[] data);
    }
}
