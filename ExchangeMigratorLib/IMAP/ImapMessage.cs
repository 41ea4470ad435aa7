/*
 * Presents an IMAP message as an email of class IPM.Note. Its flag list comes from the base item,
 * and it counts as read when the \Seen flag is set.
 */
namespace Zaltavex.ExchangeMigratorLib.IMAP
{
	using System;
	using System.Collections.Generic;
	using ImapX;
	using Zaltavex.ExchangeMigratorLib.Interfaces;
	using Zaltavex.ExchangeMigratorDefs.Interfaces;
    using Zaltavex.ExchangeMigratorDefs.Enums;

	public class ImapEmailMessage : ImapItem, IEmailMessage
	{
		public List<string> ImapFlags => this.GetFlagList();

		public bool IsRead => this.GetFlag(@"\Seen");

		public Dictionary<PropertyType, object> Properties => throw new System.NotImplementedException();

		public ImapEmailMessage(Message message, ImapService service): base(message, service)
		{
		}

		public override string ItemClass { get => "IPM.Note";  }

		public void InitProperties()
		{
			throw new NotImplementedException();
		}
	}
}
