/*
 * Request for named properties of one account; Create turns a list of names into AccountProperty
 * entries whose values are null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi {
    public class GetPropertyListRequest {
        [XmlElement(ElementName = "accountemail")]
        public string Account {
            get; set;
        }

        [XmlArray(ElementName = "accountpropertylist")]
        [XmlArrayItem(ElementName = "item")]
        public List<AccountProperty> PropertyList {
            get; set;
        }

        public static GetPropertyListRequest Create(string address, List<string> propertyList) {
            var req = new GetPropertyListRequest() {
                Account = address,
                PropertyList = new List<AccountProperty>()
            };
            // Order and duplicates in propertyList carry over unchanged. A null list throws when
            // enumerated, and an empty list gives an empty property list.
            foreach (var propertyName in propertyList) {
                req.PropertyList.Add(AccountProperty.Create(propertyName));
            }
            return req;
        }
    }
}
