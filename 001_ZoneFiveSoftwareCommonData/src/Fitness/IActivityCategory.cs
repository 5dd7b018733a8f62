using System.Collections.Generic;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    public interface IActivityCategory : IExtensionData
    {
        string ReferenceId { get; }
        string Name { get; }
        IActivityCategory Parent { get; }
        IList<IActivityCategory> SubCategories { get; }
        /// <summary>
        /// Speed below which the athlete counts as stopped.
        /// </summary>
        float StoppedMetersPerSecond { get; }
    }
}
