/*
 * Webmail query holding account and session payloads of one query type; its namespace is the inner
 * type's default namespace prefixed with "webmail:iq:".
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
	public class WebMailQuery<QueryType> : IQuery where QueryType : IQuery, new()
	{
		[XmlElement(ElementName = "account")]
		public QueryType Account { get; set; }
		[XmlElement(ElementName = "session")]
		public QueryType Session { get; set; }

		public string GetDefaultNs()
		{
			// Builds a throwaway instance, which needs the new() constraint; an inner "x" gives
			// "webmail:iq:x".
			return $"webmail:iq:{new QueryType().GetDefaultNs()}";
		}
	}
}
