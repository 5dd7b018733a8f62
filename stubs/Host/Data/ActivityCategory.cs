// Stand-in of the host program's in-memory logbook: only what the plug-ins and the host window use.
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Data.Fitness;

namespace BrareTia.Data
{
    public class ActivityCategory : ExtensionDataItem, IActivityCategory
    {
        public ActivityCategory(string referenceId, string name, IActivityCategory parent)
            : base(referenceId)
        {
            Name = name;
            Parent = parent;
            StoppedMetersPerSecond = 0.5f;
        }

        public string Name { get; private set; }
        public IActivityCategory Parent { get; private set; }

        public IList<IActivityCategory> SubCategories
        {
            get { return subCategories; }
        }

        public float StoppedMetersPerSecond { get; private set; }

        private List<IActivityCategory> subCategories = new List<IActivityCategory>();
    }
}
