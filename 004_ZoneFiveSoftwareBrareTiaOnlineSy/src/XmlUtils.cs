/*
 * Reads an XML attribute as an enum value of type T, returning the default when the attribute is
 * missing or empty, or when parsing throws.
 */
using System;
using System.Xml;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin
{
    public class XmlUtils
    {
        public static T ReadEnumAttrib<T>(XmlElement node, string attrib, T defaultVal) {
            try {
                string val = node.GetAttribute(attrib);
                if (val.Length == 0) return defaultVal;
                return (T)Enum.Parse(typeof(T), val);
            } catch {
                return defaultVal;
            }
        }
    }
}
