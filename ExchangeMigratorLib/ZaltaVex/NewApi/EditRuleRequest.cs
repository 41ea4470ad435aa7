/*
 * Payload for editing a rule, addressed by a who string and a numeric rule id, with the new rule
 * settings.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi {
    public class EditRuleRequest {
        [XmlElement(ElementName = "who")]
        public string Who {
            get; set;
        }

        [XmlElement(ElementName = "rulesettings")]
        public RuleSettings Settings {
            get; set;
        }

        [XmlElement(ElementName = "ruleid")]
        public int RuleId {
            get; set;
        }

        public EditRuleRequest(string who, int ruleId) {
            Who = who;
            RuleId = ruleId;
            // Settings starts out empty, so callers can set fields on it directly. The
            // parameterless constructor used by deserialization leaves Settings null.
            Settings = new RuleSettings();
        }

        public EditRuleRequest() {
        }
    }
}
