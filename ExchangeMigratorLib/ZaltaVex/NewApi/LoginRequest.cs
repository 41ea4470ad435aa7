/*
 * Credential fields for a login request, each written as a string element. Nothing here checks
 * which ones are set, and null fields are left out of the XML.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
	public class LoginRequest
	{
		[XmlElement(ElementName = "authtype")]
		public string AuthType { get; set; }

		[XmlElement(ElementName = "email")]
		public string Email { get; set; }

		[XmlElement(ElementName = "password")]
		public string Password { get; set; }

		[XmlElement(ElementName = "digest")]
		public string Digest { get; set; }

		[XmlElement(ElementName = "persistentlogin")]
		public string Persistentlogin { get; set; }

		[XmlElement(ElementName = "totpcode")]
		public string Totpcode { get; set; }
	}
}
