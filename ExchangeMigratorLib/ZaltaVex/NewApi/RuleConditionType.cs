// Its number goes on the wire as <conditiontype>.
namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
    /// <summary>
    /// Members carry explicit values because the number itself is sent; renumbering or inserting a
    /// member changes what the receiving side reads for every later condition.
    /// </summary>
    public enum RuleConditionType
    {
        AllMessagesMatch = 0,
        WhereMessageContainsAttachment = 1,
        WhereMessageIsSpam = 2,
        WhereMessagePriorityIs = 3,
        WhereMessageSizeIs = 4,
        WhereSenderRecipientIsLocalRemote = 5,
        WhereSpamScoreIs = 6,
        WhereSenderMatch = 7,
        WhereRecipientMatch = 8,
        WhereSubjectMatch = 9,
        WhereBodyMatch = 10,
        WhereAttachmentNameMatch = 11,
        WhereAnyHeaderMatch = 12
    }
}
