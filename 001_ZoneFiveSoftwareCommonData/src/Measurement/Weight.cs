/*
 * Only lists the weight units, kilograms and pounds. The class has no other members.
 */
namespace ZoneFiveSoftware.Common.Data.Measurement
{
    public class Weight
    {
        public enum Units
        {
            Kilogram,
            Pound
        }
    }
}
