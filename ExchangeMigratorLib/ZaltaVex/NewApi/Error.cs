/*
 * Maps an error element whose only read part is its uid attribute.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi {
    [XmlRoot(ElementName = "error", Namespace = "unknown")]
    public class Error {
        [XmlAttribute(AttributeName = "uid")]
        public string Uid {
            get; set;
        }
    }
}
