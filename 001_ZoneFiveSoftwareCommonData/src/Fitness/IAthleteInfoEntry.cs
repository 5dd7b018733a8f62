/*
 * One athlete info entry holding diary text, body measures and resting and maximum heart rate, all
 * settable, plus values for custom data fields defined in the logbook.
 */
using ZoneFiveSoftware.Common.Data.Fitness.CustomData;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    public interface IAthleteInfoEntry
    {
        string DiaryText { get; set; }
        float WeightKilograms { get; set; }
        float BodyFatPercentage { get; set; }
        float BMI { get; set; }
        float RestingHeartRatePerMinute { get; set; }
        float MaximumHeartRatePerMinute { get; set; }

        void SetCustomDataValue(ICustomDataFieldDefinition definition, object value);
    }
}
