/*
 * Condition comparing the spam score with a threshold, where Compare holds Lower as 0 or Greater
 * as 1. WhereSpamScoreIs has no case in the class mapping, so ClassName becomes
 * TRuleSomeWordsCondition.
 */
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
	public class SpamScoreCondition : RuleCondition
	{
		[XmlElement(ElementName = "spamscore")]
		public int SpamScore { get; set; }

		[XmlElement(ElementName = "comparetype")]
		public int Compare { get; set; }
		public enum CompareType
		{
			Lower,
			Greater,
		}

		public SpamScoreCondition(CompareType compare, int spamScore) : base(RuleConditionType.WhereSpamScoreIs)
		{
			SpamScore = spamScore;
			Compare = (int)compare;
		}
	}
}
