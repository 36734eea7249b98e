/*
 * Builds the XML documents exchanged with the integration platform. It subclasses XmlDocument,
 * starts every document with a UTF-8 declaration, and offers factory methods for IMPORTS, IMPORT,
 * VIEWS, VIEW and FIELD elements. The factories only create and set attributes on elements, and
 * callers append them into the tree themselves. The exception is AppendFieldElements, which adds
 * one FIELD child per id to a given parent.
 */
using System.Collections.Generic;
using System.Xml;

namespace ObviNo.Connectors.DBF
{
    public class IManXmlDocument : XmlDocument
    {
        public IManXmlDocument()
        {
            // The declaration is appended in the constructor, so it is always the first child and
            // comes before any root element a caller appends.
            XmlDeclaration xmldecl = CreateXmlDeclaration("1.0", "utf-8", null);
            AppendChild(xmldecl);
        }

        public XmlElement NewElement(string nodeName, string nameAttribute = "", string typeAttribute = "", string valueAttribute = "")
        {
            var node = CreateElement(nodeName);

            // An empty or null name or type is left off entirely rather than written as an empty
            // attribute, whereas value is skipped only when it equals the empty string.
            if (!string.IsNullOrEmpty(nameAttribute)) node.SetAttribute("name", nameAttribute);
            if (!string.IsNullOrEmpty(typeAttribute)) node.SetAttribute("type", typeAttribute);
            if (valueAttribute != "") node.SetAttribute("value", valueAttribute);

            return node;
        }

        public XmlElement NewImportsElement()
        {
            return NewElement("IMPORTS");
        }

        public XmlElement NewImportElement(string id, string updateoperation, string name)
        {
            XmlElement node = CreateElement("IMPORT");

            node.SetAttribute("id", id);
            node.SetAttribute("updateoperation", updateoperation);
            node.SetAttribute("name", name);

            return node;
        }

        public XmlElement NewViewsElement()
        {
            return NewElement("VIEWS");
        }

        public XmlElement NewViewElement(string parentid, string id, string mandatory, string name)
        {
            XmlElement node = CreateElement("VIEW");

            node.SetAttribute("parentid", parentid);
            node.SetAttribute("id", id);
            node.SetAttribute("mandatory", mandatory);
            node.SetAttribute("name", name);

            return node;
        }

        public XmlElement NewFieldElement(string id)
        {
            XmlElement node = CreateElement("FIELD");

            node.SetAttribute("id", id);

            return node;
        }

        /// <summary>
        /// Children are appended in list order, so the FIELD order matches the list, and an empty
        /// list adds nothing.
        /// </summary>
        public void AppendFieldElements(XmlElement parent, List<string> fields)
        {
            foreach (string field in fields)
            {
                parent.AppendChild(NewFieldElement(field));
            }
        }
    }
}
