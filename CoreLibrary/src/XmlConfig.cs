/*
 * Reads and writes named settings in an XML file, shaped as setting elements with a name attribute
 * and a value child, under a node chosen by an XPath. Each call loads the whole file, and a write
 * saves it back at once.
 */
using System.Xml;

namespace CoreLibrary
{
    public class XmlConfig
    {
        /// <summary>
        /// Returns null when the file has no setting with that name under rootNodePath; otherwise
        /// it returns the value's text.
        /// </summary>
        protected static string ReadSettingNode(string xmlPath, string rootNodePath, string settingName)
        {
            XmlDocument doc = new XmlDocument();
            // Setting XmlResolver to null stops Load from fetching DTDs or external entities named
            // in the file.
            doc.XmlResolver = null;
            doc.Load(xmlPath);

            XmlNode node = doc.SelectSingleNode(rootNodePath + "/setting[@name='" + settingName + "']/value");
            if (node == null)
            {
                return null;
            }
            return node.InnerText;
        }

        /// <summary>
        /// Updates an existing value in place. When the setting is missing, it appends a new
        /// setting with serializeAs="String", which requires rootNodePath to match an existing
        /// node.
        /// </summary>
        protected static void WriteSettingNode(string xmlPath, string rootNodePath, string settingName, string value)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(xmlPath);

            XmlNode node = doc.SelectSingleNode(rootNodePath + "/setting[@name='" + settingName + "']/value");
            if (node == null)
            {
                var newNode = doc.CreateElement("setting");
                newNode.SetAttribute("name", settingName);
                newNode.SetAttribute("serializeAs", "String");

                var newValueNode = doc.CreateElement("value");
                newValueNode.InnerText = value;
                newNode.AppendChild(newValueNode);

                doc.SelectSingleNode(rootNodePath).AppendChild(newNode);
            }
            else
            {
                node.InnerText = value;
            }

            doc.Save(xmlPath);
        }
    }
}
