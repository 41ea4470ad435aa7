/*
 * Paging and filtering payload for list queries: account name, name and type masks, offset and
 * count, all serialized as text elements.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
	public class ItemQuery
	{
		[XmlElement(ElementName = "who")]
		public string AccountName { get; set; }

		[XmlElement(ElementName = "filter")]
		public Filter Mask { get; set; }

		[XmlElement(ElementName = "offset")]
		public string Offset { get; set; }

		/// <summary>
		/// The element name here is capitalized, unlike the other element names.
		/// </summary>
		[XmlElement(ElementName = "Count")]
		public string Count { get; set; }

		/// <summary>
		/// Its masks serialize inside a "filter" element; a null Mask leaves that element out.
		/// </summary>
		public class Filter
		{
			[XmlElement(ElementName = "namemask")]
			public string Name { get; set; }
			[XmlElement(ElementName = "typemask")]
			public string Type { get; set; }
		}
	}
}
