/*
 * Outgoing "iq" envelope that adds a "format" attribute to the base content and can turn itself
 * into XML text.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
	[XmlRoot(ElementName = "iq")]
	public class IqRequest<QueryType> : Iq<QueryType> where QueryType : IQuery, new()
	{
		[XmlAttribute(AttributeName = "format")]
		public string Format { get; set; }

		public string Serialize()
		{
			// Passes its own closed type to the inherited helper.
			return Serialize<IqRequest<QueryType>>(this);
		}
	}
}
