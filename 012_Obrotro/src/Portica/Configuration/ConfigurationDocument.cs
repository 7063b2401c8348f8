using System;
using System.Globalization;
using System.Text;
using System.Xml;

namespace Obrotro.Portica.Configuration
{
    /// <summary>
    /// A configuration, whole or partial, as a tree of elements below its root. Values are set and
    /// read by name ("/Section/Key", the names ConfigurationManager answers), documents are merged
    /// over one another, and the result is written out as XML in the schema's namespace.
    /// </summary>
    internal class ConfigurationDocument
    {
        private readonly XmlDocument _doc = new XmlDocument();
        private readonly XmlElement _root;

        public ConfigurationDocument()
        {
            _root = _doc.CreateElement("Config");
        }

        /// <summary>
        /// Takes in a copy of the document's elements, over what this document already holds (a
        /// default and then its on-disk override give the two merged). CreateXml rewrites the
        /// root's name and every namespace.
        /// </summary>
        public void LoadDocument(XmlDocument document)
        {
            Merge(_root, document.DocumentElement);
        }

        /// <summary>
        /// Merges another document over this one: an element holding elements is merged child by
        /// child, any other element of the update replaces this document's element of that name.
        /// </summary>
        public void Merge(ConfigurationDocument update)
        {
            Merge(_root, update._root);
        }

        private void Merge(XmlElement target, XmlElement update)
        {
            foreach (XmlNode node in update.ChildNodes)
            {
                XmlElement child = node as XmlElement;
                if (child == null)
                {
                    continue;
                }
                XmlElement existing = FindChild(target, child.LocalName);
                if (existing != null && HasElements(child) && HasElements(existing))
                {
                    Merge(existing, child);
                }
                else if (existing != null)
                {
                    target.ReplaceChild(_doc.ImportNode(child, true), existing);
                }
                else
                {
                    target.AppendChild(_doc.ImportNode(child, true));
                }
            }
        }

        /// <summary>Sets a value, creating the elements of its name that are missing.</summary>
        public void Set(string name, object value)
        {
            XmlElement element = _root;
            foreach (string part in Split(name))
            {
                XmlElement child = FindChild(element, part);
                if (child == null)
                {
                    child = (XmlElement)element.AppendChild(_doc.CreateElement(part));
                }
                element = child;
            }
            // Booleans are written as the schema's xs:boolean reads them ("true", not "True").
            element.InnerText = value is bool ? XmlConvert.ToString((bool)value) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Returns the text of the named element, or null when the document does not hold it.</summary>
        public string GetValue(string name)
        {
            XmlElement element = _root;
            foreach (string part in Split(name))
            {
                element = FindChild(element, part);
                if (element == null)
                {
                    return null;
                }
            }
            return element.InnerText;
        }

        /// <summary>Writes the document under the given root, every element in the given namespace.</summary>
        public string CreateXml(string root, string ns)
        {
            StringBuilder sb = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                writer.WriteStartElement(root, ns);
                WriteChildren(writer, _root, ns);
                writer.WriteEndElement();
            }
            return sb.ToString();
        }

        private static void WriteChildren(XmlWriter writer, XmlElement element, string ns)
        {
            foreach (XmlNode node in element.ChildNodes)
            {
                XmlElement child = node as XmlElement;
                if (child == null)
                {
                    continue;
                }
                writer.WriteStartElement(child.LocalName, ns);
                if (HasElements(child))
                {
                    WriteChildren(writer, child, ns);
                }
                else
                {
                    writer.WriteString(child.InnerText);
                }
                writer.WriteEndElement();
            }
        }

        private static string[] Split(string name)
        {
            return name.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static XmlElement FindChild(XmlElement element, string localName)
        {
            foreach (XmlNode node in element.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element && node.LocalName == localName)
                {
                    return (XmlElement)node;
                }
            }
            return null;
        }

        private static bool HasElements(XmlElement element)
        {
            foreach (XmlNode node in element.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
