namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
    /// <summary>
    /// Rule action class
    /// </summary>
    public enum RuleActionClass : int
    {
        /// <summary>
        /// TRuleSendMessageAction class
        /// </summary>
        TRuleSendMessageAction = 1,
        /// <summary>
        /// TRuleForwardToEmailAction class
        /// </summary>
        TRuleForwardToEmailAction = 2,
        /// <summary>
        /// TRuleMoveToFolderAction class
        /// </summary>
        TRuleMoveToFolderAction = 4,
        /// <summary>
        /// TRuleCopyToFolderAction class
        /// </summary>
        TRuleCopyToFolderAction = 5,
        /// <summary>
        /// TRuleEncryptAction class
        /// </summary>
        TRuleEncryptAction = 6,
        /// <summary>
        /// TRulePriorityAction class
        /// </summary>
        TRulePriorityAction = 7,
        /// <summary>
        /// TRuleSetFlagsAction class
        /// </summary>
        TRuleSetFlagsAction = 9,
        /// <summary>
        /// TRuleEditHeaderAction class
        /// </summary>
        TRuleEditHeaderAction = 10,
        /// <summary>
        /// TRuleMessageActionAction class
        /// </summary>
        TRuleMessageActionAction = 25,
        /// <summary>
        /// TRuleStopAction class
        /// </summary>
        TRuleStopAction = 27,
    }
}
