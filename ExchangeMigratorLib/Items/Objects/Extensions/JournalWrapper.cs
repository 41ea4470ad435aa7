/*
 * Wraps an e-mail message for journal entries. Its Load only calls InitProperties on the wrapped
 * message. Any exception is written to the log as an error and not rethrown, so loading goes on.
 */
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using System;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers;
using Zaltavex.ZaltavexUtils.Log;

namespace Zaltavex.ExchangeMigratorLib.Items.Objects.Extensions
{
    public class JournalWrapper : EmailMessageWrapper
    {
        private readonly IEmailMessage m_emailMessage;
        public JournalWrapper(IEmailMessage emailMessage) : base(emailMessage)
        {
            m_emailMessage = emailMessage;
        }

        public override void Load()
        {
            try
            {
                m_emailMessage.InitProperties();
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.ERROR, e.Message);
            }
        }
    }
}
