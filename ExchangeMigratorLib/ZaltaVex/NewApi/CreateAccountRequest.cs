/*
 * Account creation payload: a domain string plus the account properties, written as item elements
 * inside an accountproperties element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi {
    public class CreateAccountRequest {
        [XmlElement(ElementName = "domainstr")]
        public string Domain {
            get; set;
        }

        [XmlArray(ElementName = "accountproperties")]
        [XmlArrayItem(ElementName = "item")]
        public List<AccountProperty> AccountPropertyList {
            get; set;
        }
    }
}
