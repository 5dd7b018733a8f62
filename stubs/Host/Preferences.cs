// Stand-in of the host program: its preferences file, an XML document with one element per plug-in.
using System;
using System.IO;
using System.Xml;

namespace BrareTia
{
    /// <summary>
    /// &lt;Preferences weatherLocation="…"&gt;&lt;Plugins&gt;&lt;Plugin id="{guid}" …/&gt;…&lt;/Plugins&gt;&lt;/Preferences&gt;
    /// </summary>
    public class Preferences
    {
        public static string DefaultPath
        {
            get
            {
                return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrareTia"), "Preferences.xml");
            }
        }

        /// <summary>
        /// Reads the file, or starts empty preferences if there is none.
        /// </summary>
        public Preferences(string path)
        {
            this.path = path;
            if (File.Exists(path))
                document.Load(path);
            else
                document.AppendChild(document.CreateElement("Preferences"));
        }

        public XmlDocument Document
        {
            get { return document; }
        }

        public string WeatherLocation
        {
            get { return document.DocumentElement.GetAttribute("weatherLocation"); }
            set { document.DocumentElement.SetAttribute("weatherLocation", value); }
        }

        public XmlElement PluginNode(Guid id)
        {
            foreach (XmlElement node in PluginsNode.ChildNodes)
                if (node.GetAttribute("id") == id.ToString())
                    return node;
            return NewPluginNode(id);
        }

        /// <summary>
        /// An empty element for the plug-in, in place of the one it had.
        /// </summary>
        public XmlElement NewPluginNode(Guid id)
        {
            XmlElement node = document.CreateElement("Plugin");
            node.SetAttribute("id", id.ToString());
            foreach (XmlElement old in PluginsNode.ChildNodes)
                if (old.GetAttribute("id") == id.ToString())
                {
                    PluginsNode.ReplaceChild(node, old);
                    return node;
                }
            PluginsNode.AppendChild(node);
            return node;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            document.Save(path);
        }

        private XmlElement PluginsNode
        {
            get
            {
                XmlElement plugins = document.DocumentElement["Plugins"];
                if (plugins == null)
                    plugins = (XmlElement)document.DocumentElement.AppendChild(document.CreateElement("Plugins"));
                return plugins;
            }
        }

        private string path;
        private XmlDocument document = new XmlDocument();
    }
}
