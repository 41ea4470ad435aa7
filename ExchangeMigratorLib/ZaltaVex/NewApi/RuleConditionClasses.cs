namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
    /// <summary>
    /// Rule condition class
    /// </summary>
    public enum RuleConditionClass : int
    {
        /// <summary>
        /// TRuleSomeWordsCondition class
        /// </summary>
        TRuleSomeWordsCondition = 1,
        /// <summary>
        /// TRulePriorityCondition class
        /// </summary>
        TRulePriorityCondition = 8,
        /// <summary>
        /// TRuleIsSpamCondition class
        /// </summary>
        TRuleIsSpamCondition = 9,
        /// <summary>
        /// TRuleIsSizeCondition class
        /// </summary>
        TRuleIsSizeCondition = 10,
        /// <summary>
        /// TRuleHasAttachmentCondition class
        /// </summary>
        TRuleHasAttachmentCondition = 17,
        /// <summary>
        /// TRuleSenderRecipientCondition class
        /// </summary>
        TRuleSenderRecipientCondition = 21,
        /// <summary>
        /// TRuleSpamScoreCondition class
        /// </summary>
        TRuleSpamScoreCondition = 29,
        /// <summary>
        /// TRuleAllCondition class
        /// </summary>
        TRuleAllCondition = 35,
    }
}
