/*
 * Wraps a query in an iq root element with uid, sid and type attributes and turns such envelopes
 * into XML text and back. Serialize and Deserialize both get their serializer from GetSerializer,
 * which builds one per type under a lock and caches it. When the query type reports a default
 * namespace, GetOverrides puts the query element in that namespace. Deserialize does not stop on
 * unknown elements, attributes or nodes; it skips them and logs each one.
 */
using Zaltavex.ZaltavexUtils.Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
    /// <summary>
    /// QueryType needs a parameterless constructor because GetSerializer creates one just to ask
    /// for its namespace.
    /// </summary>
    [XmlRoot(ElementName = "iq")]
    public class Iq<QueryType> where QueryType : IQuery, new()
    {
        [XmlElement(ElementName = "query")]
        public QueryType QueryOrResult { get; set; }

        [XmlAttribute(AttributeName = "uid")]
        public string Uid { get; set; }

        [XmlAttribute(AttributeName = "sid")]
        public string Sid { get; set; }

        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; }

        // a serializer built with overrides generates and loads a new assembly: one per type is kept
        private static readonly Dictionary<Type, XmlSerializer> s_serializers = new Dictionary<Type, XmlSerializer>();

        /// <summary>
        /// ChildType is the cache key, so the serializer follows the argument's static type, not
        /// its runtime type.
        /// </summary>
        public static string Serialize<ChildType>(ChildType child)
        {
            var serializer = GetSerializer(typeof(ChildType));

            var namespaces = new XmlSerializerNamespaces();
            // One empty prefix mapping keeps the serializer from adding the default xsi and xsd
            // namespace declarations.
            namespaces.Add(String.Empty, String.Empty);

            StringBuilder sb = new StringBuilder();
            // The output starts directly with the root element, with no XML declaration.
            XmlWriter writer = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true });
            serializer.Serialize(writer, child, namespaces);
            return sb.ToString();
        }

        /// <summary>
        /// ChildType must derive from Iq&lt;QueryType&gt;, so response envelopes get the same
        /// overrides. Malformed XML or a wrong root element makes the serializer throw to the
        /// caller.
        /// </summary>
        public static ChildType Deserialize<ChildType>(string xmlStr) where ChildType : Iq<QueryType>
        {
            var serializer = GetSerializer(typeof(ChildType));
            TextReader textReader = new StringReader(xmlStr);
            var reader = XmlReader.Create(textReader);

            var events = new XmlDeserializationEvents();
            events.OnUnknownElement = new XmlElementEventHandler(LogUnknownElement);
            events.OnUnknownAttribute = new XmlAttributeEventHandler(LogUnknownAttribute);
            events.OnUnknownNode = new XmlNodeEventHandler(LogUnknownNode);
            return (ChildType)serializer.Deserialize(reader, events);
        }

        private static XmlSerializer GetSerializer(Type type)
        {
            // Lookup and insert happen under one lock, so concurrent callers build at most one
            // serializer per type.
            lock (s_serializers)
            {
                XmlSerializer serializer;
                if (!s_serializers.TryGetValue(type, out serializer))
                {
                    serializer = new XmlSerializer(type, GetOverrides(new QueryType()));
                    s_serializers.Add(type, serializer);
                }
                return serializer;
            }
        }

        private static void LogUnknownElement(object sender, XmlElementEventArgs e)
        {
            // Logs only when the object being filled is an Iq envelope, using that instance's
            // logger. Unknown content inside nested objects passes without a log entry.
            var iq = e.ObjectBeingDeserialized as Iq<QueryType>;
            if (iq == null)
            {
                return;
            }

            iq.m_log.WriteLog(LogLevel.Error, "Cannot deserialize '" + e.Element.OuterXml + "' element. Expected are: " + e.ExpectedElements);
        }

        private static void LogUnknownAttribute(object sender, XmlAttributeEventArgs e)
        {
            var iq = e.ObjectBeingDeserialized as Iq<QueryType>;
            if (iq == null)
            {
                return;
            }

            iq.m_log.WriteLog(LogLevel.Error, "Cannot deserialize '" + e.Attr.OuterXml + "' attribute. Expected are: " + e.ExpectedAttributes);
        }

        private static void LogUnknownNode(object sender, XmlNodeEventArgs e)
        {
            var iq = e.ObjectBeingDeserialized as Iq<QueryType>;
            if (iq == null)
            {
                return;
            }

            iq.m_log.WriteLog(LogLevel.Error, $"Cannot deserialize '{e.NamespaceURI}:{e.Name}' node of type {e.NodeType} with text {e.Text}.");
        }

        /// <summary>
        /// Returning null means no overrides. Otherwise QueryOrResult is mapped to a query element
        /// in the default namespace, for both the request and the response envelope types.
        /// </summary>
        private static XmlAttributeOverrides GetOverrides(QueryType query)
        {
            if (query == null || query.GetDefaultNs() == null)
            {
                return null;
            }

            var xmlElementAttribute = new XmlElementAttribute()
            {
                ElementName = "query",
                Namespace = query.GetDefaultNs(),
            };

            var xmlAttributes = new XmlAttributes();
            xmlAttributes.XmlElements.Add(xmlElementAttribute);

            var overrides = new XmlAttributeOverrides();
            overrides.Add(typeof(Iq<QueryType>), "QueryOrResult", xmlAttributes);
            overrides.Add(typeof(IqResponse<QueryType>), "QueryOrResult", xmlAttributes);
            return overrides;
        }

        /// <summary>
        /// Each envelope has its own logger, which the static unknown-content handlers reach
        /// through the object being deserialized.
        /// </summary>
        private readonly Zaltavex.ZaltavexUtils.Log.Logger.Helper m_log = new Zaltavex.ZaltavexUtils.Log.Logger.Helper("Iq");
    }
}
