// Stand-in of the host program's in-memory logbook: only what the plug-ins and the host window use.
using System;
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Data.Measurement;

namespace BrareTia.Data
{
    public class EquipmentItem : ExtensionDataItem, IEquipmentItem
    {
        public EquipmentItem()
            : base(Guid.NewGuid().ToString())
        {
            Type = string.Empty;
            Brand = string.Empty;
            Model = string.Empty;
            PurchaseLocation = string.Empty;
            Notes = string.Empty;
            WeightKilograms = float.NaN;
            PurchasePrice = float.NaN;
            DatePurchased = DateTime.MinValue;
            InUse = true;
            ExpectedLifeKilometers = float.NaN;
            ExpectedLifeHours = float.NaN;
            ExpectedLifeMonths = float.NaN;
        }

        public IMetadata Metadata
        {
            get { return metadata; }
        }

        /// <summary>
        /// Made from the brand and the model.
        /// </summary>
        public string Name
        {
            get { return (Brand + " " + Model).Trim(); }
        }

        public string Type { get; set; }
        public string Brand { get; set; }
        public string Model { get; set; }
        public IEquipmentItem PartOf { get; set; }
        public IWebImage Photo { get; set; }
        public float WeightKilograms { get; set; }
        public Weight.Units WeightUnits { get; set; }
        public DateTime DatePurchased { get; set; }
        public string PurchaseLocation { get; set; }
        public float PurchasePrice { get; set; }
        public string Notes { get; set; }
        public bool InUse { get; set; }
        public float ExpectedLifeKilometers { get; set; }
        public float ExtraKilometersUsed { get; set; }
        public float ExpectedLifeHours { get; set; }
        public float ExpectedLifeMonths { get; set; }

        public IList<IActivity> ActivitiesUsedWith
        {
            get { return activitiesUsedWith; }
        }

        private Metadata metadata = new Metadata();
        private List<IActivity> activitiesUsedWith = new List<IActivity>();
    }
}
