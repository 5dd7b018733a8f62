using System;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
    /// <summary>
    /// Text a plug-in keeps with a logbook item, under the plug-in's id.
    /// </summary>
    public interface IExtensionData
    {
        string GetExtensionText(Guid id);
        void SetExtensionText(Guid id, string text);
    }
}
