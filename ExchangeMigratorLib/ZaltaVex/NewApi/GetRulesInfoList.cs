/*
 * Payload listing rules for who, with offset and count elements. Both constructors leave offset
 * and count at zero until the caller sets them.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi {
    public class GetRulesInfoList {
        [XmlElement(ElementName = "who")]
        public string Who {
            get; set;
        }

        [XmlElement(ElementName = "offset")]
        public int Offset {
            get; set;
        }

        [XmlElement(ElementName = "count")]
        public int Count {
            get; set;
        }

        public GetRulesInfoList(string who) {
            Who = who;
        }

        public GetRulesInfoList() {
        }
    }
}
