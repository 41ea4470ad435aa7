/*
 * One domain entry read from a reply, holding its name and its domaintype as an integer.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi {
    public class DomainListResult {
        [XmlElement(ElementName = "name")]
        public string Name {
            get; set;
        }

        [XmlElement(ElementName = "domaintype")]
        public int Type {
            get; set;
        }
    }
}
