// Stand-in of the host program's in-memory logbook: only what the plug-ins and the host window use.
using System;
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Data;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Data.Fitness.CustomData;

namespace BrareTia.Data
{
    public class Logbook : ILogbook
    {
        /// <summary>
        /// Reference id of the root category, "My Categories".
        /// </summary>
        public const string MyCategoriesReferenceId = "70eed123-97fd-4f83-8a6d-f42713256349";

        public Logbook()
        {
            ActivityCategory root = new ActivityCategory(MyCategoriesReferenceId, "My Categories", null);
            foreach (string name in new string[] { "Running", "Cycling", "Swimming", "Other" })
                root.SubCategories.Add(new ActivityCategory(Guid.NewGuid().ToString(), name, root));
            activityCategories.Add(root);

            activities = new ActivityList(root);
            activities.CollectionChanged += new NotifyCollectionChangedEventHandler<IActivity>(OnActivitiesChanged);
        }

        public bool ReadOnly { get; private set; }

        public ILogbookActivities Activities
        {
            get { return activities; }
        }

        public ILogbookEquipment Equipment
        {
            get { return equipment; }
        }

        public IList<IActivityCategory> ActivityCategories
        {
            get { return activityCategories; }
        }

        public IAthlete Athlete
        {
            get { return athlete; }
        }

        public ICustomDataFieldDefinitions CustomDataFieldDefinitions
        {
            get { return customDataFieldDefinitions; }
        }

        public byte[] GetExtensionData(Guid id)
        {
            byte[] data;
            return extensionData.TryGetValue(id, out data) ? data : null;
        }

        public void SetExtensionData(Guid id, byte[] data)
        {
            extensionData[id] = data;
            if (ExtensionDataChanged != null)
                ExtensionDataChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// A plug-in stored its data in the logbook, as the sync does when it ends.
        /// </summary>
        public event EventHandler ExtensionDataChanged;

        // A deleted activity is no longer used with any equipment.
        private void OnActivitiesChanged(object sender, NotifyCollectionChangedEventArgs<IActivity> e)
        {
            foreach (IActivity activity in e.OldItems)
            {
                foreach (IEquipmentItem item in equipment)
                    item.ActivitiesUsedWith.Remove(activity);
            }
        }

        private ActivityList activities;
        private EquipmentList equipment = new EquipmentList();
        private List<IActivityCategory> activityCategories = new List<IActivityCategory>();
        private Athlete athlete = new Athlete();
        private CustomDataFieldDefinitionList customDataFieldDefinitions = new CustomDataFieldDefinitionList();
        private Dictionary<Guid, byte[]> extensionData = new Dictionary<Guid, byte[]>();
    }
}
