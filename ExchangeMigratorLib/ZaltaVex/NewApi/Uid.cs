/*
 * Holds an identifier written as a "uid" attribute.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
	public class Uid
	{
		[XmlAttribute(AttributeName = "uid")]
		public string Value { get; set; }
	}
}
