/*
 * Command parameter block carrying one authtype element, with both the root and the element in the
 * admin:iq:rpc namespace.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi {
    [XmlRoot(ElementName = "commandparams", Namespace = "admin:iq:rpc")]
    public class CommandParams {
        [XmlElement(ElementName = "authtype", Namespace = "admin:iq:rpc")]
        public string AuthType {
            get; set;
        }
    }
}
