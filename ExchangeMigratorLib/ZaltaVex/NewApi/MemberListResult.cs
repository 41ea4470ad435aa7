/*
 * Result row holding one member name read from a "val" element.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
	public class MemberListResult
	{
		[XmlElement(ElementName = "val")]
		public string Name { get; set; }
	}
}
