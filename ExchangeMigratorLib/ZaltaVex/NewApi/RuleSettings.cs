/*
 * One rule, holding its id, active flag, title, conditions list and actions list. The full
 * constructor creates both lists empty under the class names "truleconditions" and "truleactions".
 * The parameterless one leaves both lists null.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
	public class RuleSettings
	{
		[XmlElement(ElementName = "active")]
		public int Active { get; set; }

		[XmlElement(ElementName = "title")]
		public string Title { get; set; }

		[XmlElement(ElementName = "conditions")]
		public RuleItemList<RuleCondition> Conditions { get; set; }

		[XmlElement(ElementName = "actions")]
		public RuleItemList<RuleAction> Actions { get; set; }

		[XmlElement(ElementName = "ruleid")]
		public int RuleId { get; set; }

		public RuleSettings(int ruleId, int active, string title)
		{
			RuleId = ruleId;
			Active = active;
			Title = title;
			// Created here so callers can add conditions and actions without building the lists
			// themselves.
			Conditions = new RuleItemList<RuleCondition>("truleconditions");
			Actions = new RuleItemList<RuleAction>("truleactions");
		}

		public RuleSettings()
		{
		}
	}
}
