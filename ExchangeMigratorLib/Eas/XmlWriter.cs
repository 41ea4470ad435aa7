/*
 * Builds an XML document as a string in memory, starting with an XML declaration. OpenElement
 * writes a start tag and pushes its name onto a stack. CloseElement pops the innermost name and
 * writes its end tag, and Close repeats this until every open element is closed. AddElement writes
 * a complete leaf element in one step, optionally escaping its value; names are written as given.
 * GetText or ToString returns everything appended so far.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Zaltavex.ExchangeMigratorLib.Utils;
using System.Linq;

namespace Zaltavex.ExchangeMigratorLib.Eas
{
    public class XmlWriter
    {
        private StringBuilder m_xmlContent = new StringBuilder();
        /// <summary>
        /// Stack of open element names with the innermost last, so end tags come out in reverse
        /// order of opening.
        /// </summary>
        private List<string> m_openedElements = new List<string>();
        private bool m_replaceSpecialChars;

        public XmlWriter() : this(false) { }

        public XmlWriter(bool replaceSpecialChars)
        {
            m_xmlContent.AppendLine ("<?xml version=\"1.0\"?>");
            m_replaceSpecialChars = replaceSpecialChars;
        }

        public void OpenElement(string element)
        {
            m_xmlContent.Append(string.Format("<{0}>", element));
            m_openedElements.Add(element);
        }

        public void CloseElement()
        {
            // If no element is open, Last throws InvalidOperationException.
            var lastElement = m_openedElements.Last();
            m_xmlContent.Append(string.Format("</{0}>", lastElement));
            m_openedElements.RemoveAt(m_openedElements.Count - 1);
        }

        public void Close()
        {
            while (m_openedElements.Count > 0)
            {
                CloseElement();
            }
        }

        public void AddElement(string node, string nodeValue)
        {
            // Escaping happens only when the constructor flag was set. A null or empty value gives
            // an empty element, e.g. "<a></a>".
            if (m_replaceSpecialChars && !string.IsNullOrEmpty(nodeValue))
            {
                // "&" must be replaced first, or the ampersands added by later entities would be
                // escaped again ("<" would end up as "&amp;lt;").
                nodeValue = nodeValue.Replace("&", "&amp;");
                nodeValue = nodeValue.Replace("<", "&lt;");
                nodeValue = nodeValue.Replace(">", "&gt;");
                nodeValue = nodeValue.Replace("\"", "&quot;");
                nodeValue = nodeValue.Replace("'", "&apos;");
            }
            m_xmlContent.Append(string.Format("<{0}>{1}</{0}>", node, nodeValue));
        }

        public string GetText()
        {
            return m_xmlContent.ToString();
        }

        public override string ToString()
        {
            return GetText();
        }

        public class Element
        {
            private string m_name;

            public string Name
            {
                get { return m_name; }
            }

            public Element(string name)
            {
                m_name = name;
            }
        }
    }
}
