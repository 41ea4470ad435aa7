/*
 * Incoming "iq" envelope; a "query" element in the "unknown" namespace is read into ErrorResult as
 * string results.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
	[XmlRoot(ElementName = "iq")]
	public class IqResponse<ResultType> : Iq<ResultType> where ResultType : IQuery, new()
	{
		[XmlElement(ElementName = "query", Namespace = "unknown")]
		public AdminQueryResult<string> ErrorResult { get; set; }
	}
}
