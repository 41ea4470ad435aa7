/*
 * One user row from a list response: name, email, numeric account type and a nested state object.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
	public class UserListResult
	{
		[XmlElement(ElementName = "name")]
		public string Name { get; set; }
		[XmlElement(ElementName = "email")]
		public string Email { get; set; }

		[XmlElement(ElementName = "accounttype")]
		public int Type { get; set; }

		[XmlElement(ElementName = "accountstate")]
		public AccountState State { get; set; }

		/// <summary>
		/// The state is read from a nested element with its own class name and an integer value.
		/// </summary>
		public class AccountState
		{
			[XmlElement(ElementName = "classname")]
			public string ClassName { get; set; }
			[XmlElement(ElementName = "state")]
			public int Value { get; set; }
		}
	}
}
