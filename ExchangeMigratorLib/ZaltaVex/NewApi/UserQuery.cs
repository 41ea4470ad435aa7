/*
 * Item query that adds a "domainstr" element, written after the inherited elements.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
	public class UserQuery : ItemQuery
	{
		[XmlElement(ElementName = "domainstr")]
		public string Domain { get; set; }
	}
}
