using System;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    public interface IMetadata
    {
        /// <summary>
        /// When the item was last changed.
        /// </summary>
        DateTime Modified { get; set; }
    }
}
