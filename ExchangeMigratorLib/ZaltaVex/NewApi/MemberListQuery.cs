/*
 * Request payload naming an account and a wrapped list of members. The envelope and each member
 * carry fixed default class names beside their values.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
	public class MemberListQuery
	{
		[XmlElement(ElementName = "accountemail")]
		public string AccountName { get; set; }

		[XmlElement(ElementName = "members")]
		public MemberListEnvelope Envelope { get; set; }

		public class MemberListEnvelope
		{
			[XmlElement(ElementName = "classname")]
			public string ClassName { get; set; } = "tpropertymembers";

			/// <summary>
			/// Writes a "val" element holding one "item" per member; a null list omits "val".
			/// </summary>
			[XmlArray(ElementName = "val")]
			[XmlArrayItem(ElementName = "item")]
			public List<Member> MemberList { get; set; }
		}

		public class Member
		{
			[XmlElement(ElementName = "classname")]
			public string ClassName { get; set; } = "tpropertymember";
			/// <summary>
			/// The member name is written as "val" text beside its class name.
			/// </summary>
			[XmlElement(ElementName = "val")]
			public string Name { get; set; }
		}
	}
}
