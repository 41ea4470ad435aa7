/*
 * Action that sends a message, adding sender, recipient, subject and body text to the base action
 * fields. Its constructor fixes the class to TRuleSendMessageAction, so ClassName and ActionType
 * agree.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
	// [classname = "TRuleSendMessageAction"]
	public class RuleSendMessageAction : RuleAction
	{
		[XmlElement(ElementName = "messagefrom")]
		public string MessageFrom { get; set; }

		[XmlElement(ElementName = "messageto")]
		public string MessageTo { get; set; }

		[XmlElement(ElementName = "messagesubject")]
		public string MessageSubject { get; set; }

		[XmlElement(ElementName = "messagetext")]
		public string MessageText { get; set; }

		public RuleSendMessageAction() : base(RuleActionClass.TRuleSendMessageAction)
		{
		}
	}
}
