/*
 * Sets one attribute in an XML file from the command line: Main passes a file path and a value,
 * XmlModifier loads the file, writes the value into the root attribute of the first Res child of a
 * ResImageMaker element, and saves to the same path.
 */
using System;
using System.Xml;

namespace XmlModifier
{
    class XmlModifier
    {
        private XmlDocument _doc;
        private string _xmlFile;

        public XmlModifier(string file)
        {
            _doc = new XmlDocument();
            _doc.XmlResolver = null;
            // Load errors are swallowed, leaving _xmlFile null so saving is skipped and lookups
            // run on an empty document.
            try
            {
                if (System.IO.File.Exists(file))
                {
                    _doc.Load(file);
                    _xmlFile = file;
                }
            }
            catch (Exception)
            { 
            }
        }

        public int modifyNodeAttr(string nodeName, string attrName, string text)
        {
            string xpath = "//ResImageMaker/" + nodeName;
            XmlNode node = _doc.SelectSingleNode(xpath);
            if (node != null)
            {
                // A missing attribute is left missing; only an existing one changes.
                XmlAttribute attr = node.Attributes[attrName];
                if (attr != null)
                {
                    attr.Value = text;
                }
            }
            // _xmlFile is set only when the file existed and loaded, so a missing file is never
            // created and a file that fails to load is never overwritten.
            if (_xmlFile != null)
            {
                _doc.Save(_xmlFile);
            }
            // Always 0, whether or not anything changed.
            return 0;
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 2)
            {
                Console.WriteLine("{0} {1} {2}", args.Length, args[0], args[1]);
                XmlModifier xm = new XmlModifier(args[0]);
                xm.modifyNodeAttr("Res", "root", args[1]);
            }
        }
    }
}
