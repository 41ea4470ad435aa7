/*
 * Request that sets account properties, with each name and value written as an "item" inside
 * "propertyvaluelist".
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
	public class SetPropertyListRequest
	{
		[XmlElement(ElementName = "accountemail")]
		public string Account { get; set; }

		[XmlArray(ElementName = "propertyvaluelist")]
		[XmlArrayItem(ElementName = "item")]
		public List<AccountProperty> PropertyList { get; set; }

		/// <summary>
		/// Copies each pair through AccountProperty.Create in dictionary enumeration order. An
		/// empty dictionary still writes an empty "propertyvaluelist", while a null dictionary
		/// throws on enumeration.
		/// </summary>
		public static SetPropertyListRequest Create(string address, Dictionary<string, string> propertyList)
		{
			SetPropertyListRequest result = new SetPropertyListRequest
			{
				Account = address,
				PropertyList = new List<AccountProperty>()
			};
			foreach (KeyValuePair<string, string> pair in propertyList)
			{
				result.PropertyList.Add(AccountProperty.Create(pair.Key, pair.Value));
			}
			return result;
		}
	}
}
