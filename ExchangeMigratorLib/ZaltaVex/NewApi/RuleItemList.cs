/*
 * Named list of rule items whose entries serialize as repeated "item" elements after the class
 * name.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
	public class RuleItemList<ItemType> : RuleItem where ItemType : new()
	{
		[XmlElement(ElementName = "item")]
		public List<ItemType> ItemList { get; set; }

		public RuleItemList(string className) : base(className)
		{
			// Starts empty so callers can add entries straight away.
			ItemList = new List<ItemType>();
		}

		/// <summary>
		/// Parameterless form for the serializer; ItemList starts null here.
		/// </summary>
		public RuleItemList() : base(string.Empty)
		{
		}
	}
}
