/*
 * Page of rules from a list response: starting offset, overall count, and this page's rules as
 * repeated "item" elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
	public class RulesInfoListResult
	{
		[XmlElement(ElementName = "offset")]
		public int Offset { get; set; }
		[XmlElement(ElementName = "overallcount")]
		public int OverallCount { get; set; }
		[XmlElement(ElementName = "item")]
		public List<RuleSettings> ItemList { get; set; }
	}
}
