/*
 * Holds one XML string for XPath reads and writes. The constructor parses the text twice: a
 * read-only XPathDocument that getvalue and getCount query, and an editable XmlDocument that
 * setvalue changes and getXml serialises. The two copies are never synchronised, so reads keep
 * returning the text as it was at construction even after setvalue succeeds. Each accessor catches
 * exceptions and falls back to an empty string, zero or false.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;

namespace BRIDATO.Util
{
    public class BRIDATOXml
    {
        /// <summary>
        /// Read-only parse behind nav, queried by getvalue and getCount.
        /// </summary>
        private XPathDocument docNav;
        /// <summary>
        /// Editable parse behind navXML, changed by setvalue and returned by getXml.
        /// </summary>
        private XmlDocument docXML;
        private XPathNavigator nav;
        private XPathNavigator navXML;
        private XmlReader xmlReader;
        private Dictionary<string, ExpandoObject> IDArray;

        private ExpandoObject retour;

        /// <summary>
        /// UTF8 picks how the string is turned into bytes for the read-only copy only; the editable
        /// copy is loaded straight from the string. Malformed XML throws from here, so no object is
        /// built.
        /// </summary>
        public BRIDATOXml(string sxml, bool UTF8 = true)
        {
            retour = new ExpandoObject();
            MemoryStream ms;
            if (UTF8)
            {
                ms = new MemoryStream(UTF8Encoding.UTF8.GetBytes(sxml));
            }
            else
            {
                ms = new MemoryStream(System.Text.Encoding.Default.GetBytes(sxml));
            }
            // Inline DTDs are parsed and their entities expanded, while the null resolver stops
            // external DTDs and entities from being loaded.
            docNav = new XPathDocument(XmlReader.Create(ms, new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null }));
            nav = docNav.CreateNavigator();
            docXML = new XmlDocument();
            docXML.XmlResolver = null;
            docXML.LoadXml(sxml);
            navXML = docXML.CreateNavigator();
        }

        private void parseAll()
        {
            while (xmlReader.Read())
            {
                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    parseElement(retour);
                }
            }
        }

        private void parseElement(ExpandoObject objec)
        {
            bool IsArray = false;
            int intArray = 0;
            string id = "";
            if (xmlReader.HasAttributes)
            {
                intArray = 0;
                id = "";
                System.Console.WriteLine("Attributes of <" + xmlReader.Name + ">");
                while (xmlReader.MoveToNextAttribute()) // Read the attributes.
                {
                    switch (xmlReader.Name)
                    {
                        case "SOAP_ENC:arrayType":
                            IsArray = true;
                            intArray = Convert.ToInt32(xmlReader.Value.Split('[')[1].Split(']')[0]);
                            break;
                        case "id":
                            id = xmlReader.Value;
                            break;
                    }
                }
                xmlReader.MoveToElement();
            }
            if (IsArray)
            {
                ExpandoObject[] Array = new ExpandoObject[intArray];
                AddProperty(objec, xmlReader.Name, Array);
                for (int i = 0; i < intArray; i++)
                {
                    IDArray.Add(xmlReader.GetAttribute(0), Array[i]);
                }
                return;
            }

            if (string.IsNullOrEmpty(id))
            {
                AddProperty(objec, xmlReader.Name, xmlReader.Value);
            }
            else
            {
                AddProperty(IDArray[id], xmlReader.Name, xmlReader.Value);
            }
        }

        private void parseArray(string id, ExpandoObject objec)
        {
            while (xmlReader.Read())
            {
                if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == id)
                {
                    if (xmlReader.HasAttributes)
                    {
                        xmlReader.GetAttribute(0).IndexOf("SOAP_ENC:arrayType");
                    }
                }
            }
        }

        public static void AddProperty(ExpandoObject expando, string propertyName, object propertyValue)
        {
            // ExpandoObject supports IDictionary so we can extend it like this
            var expandoDict = expando as IDictionary<string, object>;
            // Overwrites an existing member because IDictionary.Add would throw on a duplicate
            // key, so a repeated name keeps its last value.
            if (expandoDict.ContainsKey(propertyName))
                expandoDict[propertyName] = propertyValue;
            else
                expandoDict.Add(propertyName, propertyValue);
        }

        /// <summary>
        /// Returns the value of the match at zero-based position iposition: iposition 2 calls
        /// MoveNext three times and returns the third match. Fewer matches, an invalid XPath or any
        /// exception give an empty string; an element's value is all of its descendant text.
        /// </summary>
        public string getvalue(string path, int iposition = 0)
        {
            try
            {
                XPathNodeIterator nav_iterator = nav.Select(path);

                bool result = true;
                for (int i = 0; i < iposition + 1; i++) result &= nav_iterator.MoveNext();
                if (result)
                {
                    return nav_iterator.Current.Value;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Selects the node exactly as getvalue does, but in the editable copy; the new value shows
        /// up in getXml, not in getvalue.
        /// </summary>
        public bool setvalue(string path, string value, int iposition = 0)
        {
            try
            {
                XPathNodeIterator nav_iterator = navXML.Select(path);

                bool result = true;
                for (int i = 0; i < iposition + 1; i++) result &= nav_iterator.MoveNext();
                if (result)
                {
                    nav_iterator.Current.SetValue(value);
                }
                // false when no node matched, or when the path or SetValue throws.
                return result;
            }
            catch { }
            return false;
        }

        public string getXml()
        {
            return docXML.OuterXml;
        }

        /// <summary>
        /// Counts matches in the read-only copy; an invalid expression gives 0.
        /// </summary>
        public int getCount(string path)
        {
            try
            {
                XPathNodeIterator nav_iterator = nav.Select(path);
                return nav_iterator.Count;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Replaces the literal markers &lt;TAB&gt; and &lt;RC&gt; with a tab and a newline; null
        /// or empty input comes back unchanged.
        /// </summary>
        public static string NettoyerXmlWindev(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return xml;
            return xml.Replace("<TAB>", "\t").Replace("<RC>", "\n");
        }
    }
}
