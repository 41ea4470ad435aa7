using Zaltavex.ZaltavexUtils.Log;
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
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

        public static string Serialize<ChildType>(ChildType child)
        {
            var serializer = new XmlSerializer(typeof(ChildType), GetOverrides(new QueryType()));

            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add(String.Empty, String.Empty);

            StringBuilder sb = new StringBuilder();
            XmlWriter writer = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true });
            serializer.Serialize(writer, child, namespaces);
            return sb.ToString();
        }

        public static ChildType Deserialize<ChildType>(string xmlStr) where ChildType : Iq<QueryType>
        {
            var serializer = new XmlSerializer(typeof(ChildType), GetOverrides(new QueryType()));
            TextReader textReader = new StringReader(xmlStr);
            var reader = XmlReader.Create(textReader);

            serializer.UnknownElement += new XmlElementEventHandler(LogUnknownElement);
            serializer.UnknownAttribute += new XmlAttributeEventHandler(LogUnknownAttribute);
            serializer.UnknownNode += new XmlNodeEventHandler(LogUnknownNode);
            return (ChildType)serializer.Deserialize(reader);
        }

        private static void LogUnknownElement(object sender, XmlElementEventArgs e)
        {
            var thisClass = e.ObjectBeingDeserialized as Iq<QueryType>;
            if (thisClass == null)
            {
                return;
            }

            thisClass.m_log.WriteLog(LogLevel.Error, "Cannot deserialize '" + e.Element.OuterXml + "' element. Expected are: " + e.ExpectedElements);
        }

        private static void LogUnknownAttribute(object sender, XmlAttributeEventArgs e)
        {
            var thisClass = e.ObjectBeingDeserialized as Iq<QueryType>;
            if (thisClass == null)
            {
                return;
            }

            thisClass.m_log.WriteLog(LogLevel.Error, "Cannot deserialize '" + e.Attr.OuterXml + "' attribute. Expected are: " + e.ExpectedAttributes);
        }

        private static void LogUnknownNode(object sender, XmlNodeEventArgs e)
        {
            var thisClass = e.ObjectBeingDeserialized as Iq<QueryType>;
            if (thisClass == null)
            {
                return;
            }

            thisClass.m_log.WriteLog(LogLevel.Error, $"Cannot deserialize '{e.NamespaceURI}:{e.Name}' node of type {e.NodeType} with text {e.Text}.");
        }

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

        private readonly Zaltavex.ZaltavexUtils.Log.Logger.Helper m_log = new Zaltavex.ZaltavexUtils.Log.Logger.Helper("Iq");
    }
}
