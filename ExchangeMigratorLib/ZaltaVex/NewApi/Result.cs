/*
 * Root "result" element carrying a class name, hash id and timestamp, all kept as raw strings with
 * no parsing.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
	[XmlRoot(ElementName = "result")]
	public class Result
	{
		[XmlElement(ElementName = "classname")]
		public string Classname { get; set; }

		[XmlElement(ElementName = "hashid")]
		public string Hashid { get; set; }

		[XmlElement(ElementName = "timestamp")]
		public string Timestamp { get; set; }
	}
}
