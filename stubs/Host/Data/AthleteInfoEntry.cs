// Stand-in of the host program's in-memory logbook: only what the plug-ins and the host window use.
using System;
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Data.Fitness.CustomData;

namespace BrareTia.Data
{
    public class AthleteInfoEntry : IAthleteInfoEntry
    {
        public AthleteInfoEntry()
        {
            DiaryText = string.Empty;
            WeightKilograms = float.NaN;
            BodyFatPercentage = float.NaN;
            BMI = float.NaN;
            RestingHeartRatePerMinute = float.NaN;
            MaximumHeartRatePerMinute = float.NaN;
        }

        public string DiaryText { get; set; }
        public float WeightKilograms { get; set; }
        public float BodyFatPercentage { get; set; }
        public float BMI { get; set; }
        public float RestingHeartRatePerMinute { get; set; }
        public float MaximumHeartRatePerMinute { get; set; }

        public void SetCustomDataValue(ICustomDataFieldDefinition definition, object value)
        {
            customDataValues[definition.Id] = value;
        }

        /// <summary>
        /// The value of a custom data field; null if none was set.
        /// </summary>
        public object GetCustomDataValue(ICustomDataFieldDefinition definition)
        {
            object value;
            return customDataValues.TryGetValue(definition.Id, out value) ? value : null;
        }

        private Dictionary<Guid, object> customDataValues = new Dictionary<Guid, object>();
    }
}
