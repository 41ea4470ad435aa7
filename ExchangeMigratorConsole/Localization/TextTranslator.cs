using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Zaltavex.ExchangeMigratorConsole.Localization
{
    /// <summary>
    /// Texts of the program in the language read from a resource
    /// </summary>
    public class TextTranslator
    {
        /// <summary>
        /// Maps Id to text. A later Text with the same Id overwrites an earlier one.
        /// </summary>
        private Dictionary<string, string> m_texts = new Dictionary<string, string>();

        private TextTranslator()
        {
        }

        public static TextTranslator Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        /// <summary>
        /// Reads the texts: &lt;Texts&gt;&lt;Text Id="..."&gt;...&lt;/Text&gt;&lt;/Texts&gt;
        /// </summary>
        public void Initialize(Stream stream)
        {
            // The stream must not be null and the document must have a root. A Text without an Id
            // gives a null key, which the dictionary rejects with an exception.
            foreach (XElement text in XDocument.Load(stream).Root.Elements("Text"))
            {
                m_texts[(string)text.Attribute("Id")] = text.Value;
            }
        }

        /// <summary>
        /// Returns the text of the id, or the id itself when there is none
        /// </summary>
        public string Translate(string id, params object[] args)
        {
            // The text, or the id itself, is used as a format string. A text "Done {0} of {1}"
            // with (3, 10) gives "Done 3 of 10". Literal braces must be written {{ }}, and a
            // placeholder without an argument throws FormatException.
            return string.Format(m_texts.TryGetValue(id, out string text) ? text : id, args);
        }

        private class Nested
        {
            static Nested()
            {
            }

            internal static readonly TextTranslator instance = new TextTranslator();
        }
    }
}
