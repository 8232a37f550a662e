/*
 * Keeps a table of names to text, read from an XML file whose root holds item elements, each with
 * a name attribute and text content. It writes the table back as a map root with one item per
 * entry. Instance methods work on the in-memory dictionary once the constructor or Load has filled
 * it. The static GetKeyValue overloads stream a file to find one item without keeping anything,
 * and SetKeyValue rewrites a single item directly in the file.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace XMLS
{
    public class XMLSMapFile
    {
        /// <summary>
        /// Name to text pairs. Load adds to this dictionary, Save writes it out, and the Map setter
        /// can replace it with another dictionary.
        /// </summary>
        private Dictionary<string, string> _TextMap = new Dictionary<string, string>();

        public XMLSMapFile(string fileName)
        {
            // A null name or a file that does not exist leaves the map empty without raising an
            // error.
            if (fileName != null)
            {
                if (File.Exists(fileName))
                {
                    this.Load(fileName);
                }
            }
        }

        /// <summary>
        /// Adds to whatever the map already holds, using Dictionary.Add. A name that is already
        /// present, whether from this file or from an earlier Load, therefore throws instead of
        /// overwriting.
        /// </summary>
        public void Load(string fileName)
        {
            using (XmlReader reader = System.Xml.XmlReader.Create(fileName))
            {
                reader.MoveToContent();
                // Places the reader on the first item below the root. The loop then takes each
                // item's name attribute and text, and ReadToNextSibling advances to the next item
                // at the same depth.
                reader.ReadToDescendant("item");
                do
                {
                    _TextMap.Add(reader.GetAttribute("name"), reader.ReadString());
                } while (reader.ReadToNextSibling("item"));
            }
        }

        /// <summary>
        /// Overwrites filePath with an indented document (four spaces per level). It holds a map
        /// root and one item per dictionary entry, in the dictionary's enumeration order, so Load
        /// can read the file back.
        /// </summary>
        public void Save(string filePath)
        {
            XmlTextWriter writer = new XmlTextWriter(filePath, null);

            writer.Formatting = Formatting.Indented;
            writer.Indentation = 4;

            // Write the XML file's header
            writer.WriteStartDocument();
            writer.WriteStartElement("map");
            foreach (KeyValuePair<string, string> item in _TextMap)
            {
                writer.WriteStartElement("item");
                writer.WriteAttributeString("name", item.Key);
                writer.WriteString(item.Value);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();            
            writer.Flush();
            writer.Close();
        }

        /// <summary>
        /// Streams the file and returns the text of the first item whose name matches, without
        /// touching the instance map. It returns null when the file is missing or no item matches.
        /// </summary>
        public static string GetKeyValue(string fileName, string name)
        {
            if (File.Exists(fileName))
            {
                using (XmlReader reader = System.Xml.XmlReader.Create(fileName))
                {
                    reader.MoveToContent();
                    reader.ReadToDescendant("item");
                    do
                    {
                        if (reader.GetAttribute("name") == name)
                        {
                            return reader.ReadString();
                        }
                    } while (reader.ReadToNextSibling("item"));
                }
            }
            return null;
        }

        /// <summary>
        /// Same scan as the overload above, but returns value instead of null when the file is
        /// missing or nothing matches.
        /// </summary>
        public static string GetKeyValue(string fileName, string name, string value)
        {
            if (File.Exists(fileName))
            {
                using (XmlReader reader = System.Xml.XmlReader.Create(fileName))
                {
                    reader.MoveToContent();
                    reader.ReadToDescendant("item");
                    do
                    {
                        if (reader.GetAttribute("name") == name)
                        {
                            return reader.ReadString();
                        }
                    } while (reader.ReadToNextSibling("item"));
                }
            }
            return value;
        }

        /// <summary>
        /// For the matching item, it copies every attribute, name included, into the caller's
        /// hashtable with Add before returning its text. The hashtable must therefore be non-null
        /// and must not already hold those attribute names. This overload has no File.Exists check,
        /// so a missing file makes XmlReader.Create throw.
        /// </summary>
        public static string GetKeyValue(string fileName, string name, ref Hashtable attribute)
        {            
            using (XmlReader reader = System.Xml.XmlReader.Create(fileName))
            {
                reader.MoveToContent();
                reader.ReadToDescendant("item");
                do
                {
                    if (reader.GetAttribute("name") == name)
                    {
                        while (reader.MoveToNextAttribute())
                        {
                            attribute.Add(reader.Name, reader.Value);
                        }
                        return reader.ReadString();
                    }
                } while (reader.ReadToNextSibling("item"));
            }
            return null;
        }

        /// <summary>
        /// Loads the whole document and searches for the first item at any depth with this name. If
        /// found, its InnerText is replaced, which replaces any child markup with the plain text.
        /// Otherwise a new item is appended to the root. The file is saved back in place. A missing
        /// file returns false and creates nothing.
        /// </summary>
        public static bool SetKeyValue(string fileName, string name, string value)
        {
            if (File.Exists(fileName))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(fileName);

                XmlNode node = null;
                foreach (XmlNode item in xmlDoc.SelectNodes("descendant::item"))
                {
                    if (((XmlElement)item).GetAttribute("name") == name)
                    {
                        node = item;
                        break;
                    }
                }
                if (node != null)
                {
                    node.InnerText = value;
                }
                else
                {
                    XmlElement xmlNode = xmlDoc.CreateElement("item");
                    xmlNode.SetAttribute("name", name);
                    xmlNode.InnerText = value;
                    xmlDoc.DocumentElement.AppendChild(xmlNode);
                }
                xmlDoc.Save(fileName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when the name is absent. The overload below returns a caller-supplied
        /// default instead.
        /// </summary>
        public string GetValue(string name)
        {
            string temp;
            if (_TextMap.TryGetValue(name, out temp))
            {
                return temp;
            }
            return null;
        }

        public string GetValue(string name, string value)
        {
            string temp;
            if (_TextMap.TryGetValue(name, out temp))
            {
                return temp;
            }
            return value;
        }

        public void SetValue(string name, string value)
        {
            // The indexer adds or overwrites, so unlike Load a repeated name never throws.
            _TextMap[name] = value;
        }

        /// <summary>
        /// The getter hands out the live dictionary, so changes made through it are what Save
        /// writes.
        /// </summary>
        public Dictionary<string, string> Map
        {
            get { return _TextMap; }
            set { _TextMap = value; }
        }
    }
}
