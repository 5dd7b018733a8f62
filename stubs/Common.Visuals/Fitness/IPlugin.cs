// Stand-in of the host program's plug-in API: only the members the plug-ins call.
using System;
using System.Xml;

namespace ZoneFiveSoftware.Common.Visuals.Fitness
{
    /// <summary>
    /// The entry class of a plug-in. The host creates it at start, sets Application,
    /// hands it its saved options (ReadOptions) and asks for them again at exit (WriteOptions).
    /// </summary>
    public interface IPlugin
    {
        Guid Id { get; }
        IApplication Application { get; set; }
        string Name { get; }
        string Version { get; }
        void ReadOptions(XmlDocument xmlDoc, XmlNamespaceManager nsmgr, XmlElement pluginNode);
        void WriteOptions(XmlDocument xmlDoc, XmlElement pluginNode);
    }
}
