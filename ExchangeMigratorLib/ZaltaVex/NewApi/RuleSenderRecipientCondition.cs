/*
 * Condition on whether the sender or the recipient is local or remote, optionally whether that
 * user exists, and an account value. The constructor fixes the condition type to
 * WhereSenderRecipientIsLocalRemote, which maps to class TRuleSenderRecipientCondition. It then
 * stores each enum argument as its number.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
	// [classname = "TRuleSenderRecipientCondition"]
	public class RuleSenderRecipientCondition : RuleCondition
	{
		[XmlElement(ElementName = "recipientsender")]
		public int IsRecipient { get; set; }
		public enum SenderRecipient
		{
			Sender,
			Recipient,
		}

		[XmlElement(ElementName = "remotelocal")]
		public int IsLocal { get; set; }
		public enum RemoteLocal
		{
			Remote,
			Local,
		}

		[XmlElement(ElementName = "RecipientCondition")]
		public int RecipientCondition { get; set; }
		public enum RecipientExists
		{
			Ignore,
			UserExists,
			UserDoesNotExist,
		}

		[XmlElement(ElementName = "account")]
		public string Account { get; set; }

		/// <summary>
		/// Example: Recipient, Local, UserDoesNotExist gives IsRecipient 1, IsLocal 1 and
		/// RecipientCondition 2.
		/// </summary>
		public RuleSenderRecipientCondition(SenderRecipient senderRecipient, RemoteLocal remoteLocal, RecipientExists recipientExists, string account) : base(RuleConditionType.WhereSenderRecipientIsLocalRemote)
		{
			IsRecipient = (int)senderRecipient;
			IsLocal = (int)remoteLocal;
			RecipientCondition = (int)recipientExists;
			Account = account;
		}
	}
}
