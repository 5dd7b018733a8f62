// Stand-in of the host program's in-memory logbook: only what the plug-ins and the host window use.
using System;
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Data.Fitness;

namespace BrareTia.Data
{
    /// <summary>
    /// A logbook item with its own reference id and the text plug-ins keep with it.
    /// </summary>
    public abstract class ExtensionDataItem : IExtensionData
    {
        protected ExtensionDataItem(string referenceId)
        {
            this.referenceId = referenceId;
        }

        public string ReferenceId
        {
            get { return referenceId; }
        }

        public string GetExtensionText(Guid id)
        {
            string text;
            return extensionText.TryGetValue(id, out text) ? text : string.Empty;
        }

        public void SetExtensionText(Guid id, string text)
        {
            extensionText[id] = text;
        }

        private string referenceId;
        private Dictionary<Guid, string> extensionText = new Dictionary<Guid, string>();
    }
}
