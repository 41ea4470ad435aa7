using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Zaltavex.ZaltavexUtils.Log;

namespace Zaltavex.ExchangeMigratorDefs.Utils
{
    public static class XmlUtils
    {
        private static readonly Logger.Helper m_log = new Logger.Helper("XmlUtils");

        /// <summary>
        /// XML text of an object (XmlSerializer, no namespace declarations); null when it can't be serialized.
        /// </summary>
        /// <param name="value">object to serialize</param>
        /// <param name="name">what is serialized, for the log</param>
        /// <param name="omitXmlDeclaration">leave out the &lt;?xml ...?&gt; line</param>
        public static string Serialize<T>(T value, string name, bool omitXmlDeclaration = false)
        {
            try
            {
                // value.GetType(), not typeof(T), so a derived object is serialized with all its
                // members. A null value throws here and ends in the catch, which returns null.
                var serializer = new XmlSerializer(value.GetType());
                var namespaces = new XmlSerializerNamespaces();
                // The empty prefix/namespace pair stops the serializer from adding xmlns:xsi and
                // xmlns:xsd.
                namespaces.Add(string.Empty, string.Empty);
                // UTF8Encoding(false) writes no BOM, so the returned string does not start with
                // U+FEFF.
                var settings = new XmlWriterSettings { OmitXmlDeclaration = omitXmlDeclaration, Encoding = new UTF8Encoding(false) };
                using (var stream = new MemoryStream())
                {
                    using (var writer = XmlWriter.Create(stream, settings))
                    {
                        serializer.Serialize(writer, value, namespaces);
                    }
                    // The XmlWriter is disposed first, which flushes it; reading the buffer inside
                    // its using block could return incomplete XML.
                    return Encoding.UTF8.GetString(stream.ToArray());
                }
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.Error, "Unable to serialize " + name + ": " + e.Message);
                return null;
            }
        }
    }
}
