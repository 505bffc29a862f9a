/*
 * Loads an XML file into a document and reads attribute values by walking element names down from
 * it, so reads find something only after a load has succeeded.
 */
using System;
using System.Xml;

namespace Configuration
{
    public class Config
    {
        private XmlDocument _doc;

        public bool load(string file)
        {
            _doc = new XmlDocument();
            // External DTDs or entities that the file refers to are not fetched.
            _doc.XmlResolver = null;
            try
            {
                _doc.Load(file);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        // path starts at the document element, e.g. { "ResImageMaker", "Res", "FirstDisk" };
        // an absent element or attribute reads "".
        public string getConfigAttributeValue(string attrName, string[] path)
        {
            XmlNode node = _doc;
            foreach (string name in path)
            {
                // The indexer gives the first child element with that name, so when siblings share
                // a name only the first is ever read.
                node = node[name];
                if (node == null)
                {
                    return "";
                }
            }
            XmlAttribute attr = node.Attributes[attrName];
            return attr == null ? "" : attr.Value;
        }
    }
}
