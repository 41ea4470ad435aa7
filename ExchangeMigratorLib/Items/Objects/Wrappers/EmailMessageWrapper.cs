/*
 * Wraps an email message and exposes its read state and IMAP flags by reading straight from the
 * wrapped message, which the constructor stores alongside the base class.
 */
namespace Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers
{
  using Base;
  using ExchangeMigratorDefs.Interfaces;
  using Microsoft.Exchange.WebServices.Data;
  using System.Collections.Generic;

  public class EmailMessageWrapper : ItemWrapper
  {
    private IEmailMessage m_message = null;

    public bool IsRead { get => m_message.IsRead; }

    public List<string> ImapFlags => m_message.ImapFlags;

    public EmailMessageWrapper(IEmailMessage message)
      : base(message, "EmailMessageWrapper")
    {
      m_message = message;
    }
  }
}
