/*
 * Condition entry in a rule, carrying match options, bracket counts and an AND/NOT pair for
 * combining with neighbouring conditions, and the value to match, all as integers or strings for
 * XML. The typed constructor derives the class name from the condition type through
 * GetConditionTypeClass and stores the type's number in ConditionType. The parameterless
 * constructor leaves ClassName empty and ConditionType at 0, so instances created that way take
 * both values only from the XML or from later assignment.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
	public class RuleCondition : RuleItem
	{
		[XmlElement(ElementName = "conditiontype")]
		public int ConditionType { get; set; }

		[XmlElement(ElementName = "operatorand")]
		public int OperatorAnd { get; set; }

		[XmlElement(ElementName = "logicalnot")]
		public int LogicalNot { get; set; }

		[XmlElement(ElementName = "bracketsleft")]
		public int BracketsLeft { get; set; }

		[XmlElement(ElementName = "bracketsright")]
		public int BracketsRight { get; set; }

		[XmlElement(ElementName = "priority")]
		public int Priority { get; set; }

		[XmlElement(ElementName = "matchcase")]
		public int MatchCase { get; set; }

		[XmlElement(ElementName = "matchfunction")]
		public int MatchFunction { get; set; }
		/// <summary>
		/// Numbering starts at 2: MatchesRegex is 3, StartWith 4, EndsWith 5, Equals 6,
		/// ValueFromFileOrPattern 7.
		/// </summary>
		public enum MatchFunctionType
		{
			ValueFromSemicolonSeparatedList = 2,
			MatchesRegex,
			StartWith,
			EndsWith,
			Equals,
			ValueFromFileOrPattern,
		}

		[XmlElement(ElementName = "matchvalue")]
		public string MatchValue { get; set; }

		[XmlElement(ElementName = "matchwholewordsonly")]
		public int MatchWholeWordsOnly { get; set; }

		[XmlElement(ElementName = "notmatch")]
		public int NotMatch { get; set; }

		[XmlElement(ElementName = "multipleitemsmatch")]
		public int MultipleItemsMatch { get; set; }

		/// <summary>
		/// Stored as text while the flags around it are integers; ParseXmlEnum names off as 0 and
		/// on as 1.
		/// </summary>
		[XmlElement(ElementName = "parsexml")]
		public string ParseXml { get; set; }
		public enum ParseXmlEnum
		{
			off,
			on,
		}

		/// <summary>
		/// The class name comes from the mapping below and the number from the type itself.
		/// </summary>
		public RuleCondition(RuleConditionType conditionType) : base($"{GetConditionTypeClass(conditionType)}")
		{
			ConditionType = (int)conditionType;
		}

		/// <summary>
		/// Needed by XmlSerializer; ClassName starts empty.
		/// </summary>
		public RuleCondition() : base(string.Empty)
		{
		}

		/// <summary>
		/// Six condition types map to their own class. Every other type falls to
		/// TRuleSomeWordsCondition, for example WhereSpamScoreIs as passed by SpamScoreCondition.
		/// </summary>
		private static RuleConditionClass GetConditionTypeClass(RuleConditionType conditionType)
		{
			switch (conditionType)
			{
				case RuleConditionType.AllMessagesMatch:
					return RuleConditionClass.TRuleAllCondition;
				case RuleConditionType.WhereMessageContainsAttachment:
					return RuleConditionClass.TRuleHasAttachmentCondition;
				case RuleConditionType.WhereMessageIsSpam:
					return RuleConditionClass.TRuleIsSpamCondition;
				case RuleConditionType.WhereMessagePriorityIs:
					return RuleConditionClass.TRulePriorityCondition;
				case RuleConditionType.WhereMessageSizeIs:
					return RuleConditionClass.TRuleIsSizeCondition;
				case RuleConditionType.WhereSenderRecipientIsLocalRemote:
					return RuleConditionClass.TRuleSenderRecipientCondition;
				default:
					return RuleConditionClass.TRuleSomeWordsCondition;
			}
		}
	}
}
