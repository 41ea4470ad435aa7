/*
 * Payload that pairs a who string with rule settings, written as who and rulesettings elements.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi {
    public class AddRuleRequest {
        [XmlElement(ElementName = "who")]
        public string Who {
            get; set;
        }

        [XmlElement(ElementName = "rulesettings")]
        public RuleSettings Settings {
            get; set;
        }

        public AddRuleRequest(string who, RuleSettings settings) {
            Who = who;
            Settings = settings;
        }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create instances when it reads
        /// XML.
        /// </summary>
        public AddRuleRequest() {
        }
    }
}
