// Stand-in of the host program: where an import's results go (straight into the logbook).
using System;
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Visuals;
using ZoneFiveSoftware.Common.Visuals.Fitness;

namespace BrareTia
{
    public class ImportResults : IImportResults
    {
        public ImportResults(ILogbook logbook)
        {
            this.logbook = logbook;
        }

        public IActivity AddActivity(DateTime startTime)
        {
            IActivity activity = logbook.Activities.Add(startTime);
            added.Add(activity);
            return activity;
        }

        public IList<IActivity> Added
        {
            get { return added; }
        }

        private ILogbook logbook;
        private List<IActivity> added = new List<IActivity>();
    }

    /// <summary>
    /// The host shows no progress for an import: the job runs while the window waits.
    /// </summary>
    public class JobMonitor : IJobMonitor
    {
    }
}
