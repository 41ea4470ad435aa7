/*
 * Describes one account property as an XML pair: an apiproperty element holding the name and a
 * propertyval element holding the value. CreateAccountRequest and GetPropertyListRequest carry
 * lists of these. Create builds both parts at once, and a null value gives an entry with only the
 * name filled.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi {
    public class AccountProperty {
        [XmlElement(ElementName = "apiproperty")]
        public ApiProperty Property {
            get; set;
        }

        [XmlElement(ElementName = "propertyval")]
        public PropertyVal Val {
            get; set;
        }

        public static AccountProperty Create(string name, string value = null) {
            return new AccountProperty() {
                Property = new ApiProperty() {
                    Name = name
                },
                Val = new PropertyVal() {
                    Val = value
                }
            };
        }

        public class ApiProperty {
            [XmlElement(ElementName = "propname")]
            public string Name {
                get; set;
            }
        }
        public class PropertyVal {
            [XmlElement(ElementName = "val")]
            public string Val {
                get; set;
            }
            /// <summary>
            /// ClassName defaults to TPropertyString, so every entry built by Create carries that
            /// class name unless it is changed afterwards.
            /// </summary>
            [XmlElement(ElementName = "classname")]
            public string ClassName {
                get; set;
            } = "TPropertyString";
        }
    }
}
