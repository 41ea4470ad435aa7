/*
 * Holds an email address, written as an XML element named email.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
    public class ImpersonateRequest
    {
        [XmlElement(ElementName = "email")]
        public string Email { get; set; }
    }
}
