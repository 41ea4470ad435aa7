/*
 * Base for rule parts, storing the class name each one writes as its "classname" element.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
	public class RuleItem
	{
		[XmlElement(ElementName = "classname")]
		public string ClassName { get; set; }

		public RuleItem(string className)
		{
			ClassName = className;
		}
	}
}
