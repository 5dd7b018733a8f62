/*
 * A piece of equipment in the logbook: descriptive and purchase details, weight with its units,
 * expected life, and the activities it was used with. PartOf links it to another equipment item,
 * and plug-in text comes through IExtensionData.
 */
using System;
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Data.Measurement;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    public interface IEquipmentItem : IExtensionData
    {
        string ReferenceId { get; }
        IMetadata Metadata { get; }
        string Name { get; }
        string Type { get; set; }
        string Brand { get; set; }
        string Model { get; set; }
        IEquipmentItem PartOf { get; set; }
        IWebImage Photo { get; set; }
        float WeightKilograms { get; set; }
        Weight.Units WeightUnits { get; set; }
        DateTime DatePurchased { get; set; }
        string PurchaseLocation { get; set; }
        float PurchasePrice { get; set; }
        string Notes { get; set; }
        bool InUse { get; set; }
        // The expected life is given in one of kilometers, hours or months; the others are NaN.
        float ExpectedLifeKilometers { get; set; }
        float ExtraKilometersUsed { get; set; }
        float ExpectedLifeHours { get; set; }
        float ExpectedLifeMonths { get; set; }
        IList<IActivity> ActivitiesUsedWith { get; }
    }
}
