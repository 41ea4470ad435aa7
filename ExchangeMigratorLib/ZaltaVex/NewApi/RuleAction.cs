/*
 * Message-handling action in a rule: action type, message action, priority and flag fields as
 * integers, plus a target email and folder. Each constructor hands the class's enum name to
 * RuleItem as ClassName and stores the same enum's number in ActionType, so both fields always
 * describe one class. Subclasses choose their class through the first constructor, while the
 * parameterless one defaults to TRuleMessageActionAction and gives the XML serializer a way to
 * create instances.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
	// [classname = "TRuleMessageActionAction"]
	public class RuleAction : RuleItem
	{
		[XmlElement(ElementName = "actiontype")]
		public int ActionType { get; set; }

		[XmlElement(ElementName = "messageaction")]
		public int MessageAction { get; set; }
		/// <summary>
		/// Numbers follow declaration order: Accept 0, Delete 1, Reject 2, Spam 3, Quarantine 4.
		/// </summary>
		public enum MessageActionType
		{
			Accept,
			Delete,
			Reject,
			Spam,
			Quarantine,
		}

		[XmlElement(ElementName = "priority")]
		public int Priority { get; set; }

		[XmlElement(ElementName = "flagged")]
		public int Flagged { get; set; }
		[XmlElement(ElementName = "junk")]
		public int Junk { get; set; }
		[XmlElement(ElementName = "notjunk")]
		public int NotJunk { get; set; }
		[XmlElement(ElementName = "seen")]
		public int Seen { get; set; }
		[XmlElement(ElementName = "label1")]
		public int Label1 { get; set; }
		[XmlElement(ElementName = "label2")]
		public int Label2 { get; set; }
		[XmlElement(ElementName = "label3")]
		public int Label3 { get; set; }
		[XmlElement(ElementName = "label4")]
		public int Label4 { get; set; }
		[XmlElement(ElementName = "label5")]
		public int Label5 { get; set; }
		[XmlElement(ElementName = "label6")]
		public int Label6 { get; set; }

		[XmlElement(ElementName = "email")]
		public string Email { get; set; }
		[XmlElement(ElementName = "folder")]
		public string Folder { get; set; }

		/// <summary>
		/// An enum value with no defined name would be written as digits in ClassName.
		/// </summary>
		public RuleAction(RuleActionClass actionClass) : base($"{actionClass}")
		{
			ActionType = (int)actionClass;
		}

		/// <summary>
		/// Parameterless form required by XmlSerializer; defaults to a plain message action.
		/// </summary>
		public RuleAction() : base($"{RuleActionClass.TRuleMessageActionAction}")
		{
			ActionType = (int)RuleActionClass.TRuleMessageActionAction;
		}
	}
}
