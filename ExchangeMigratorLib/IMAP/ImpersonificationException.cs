/*
 * Exception whose message names the item that could not be impersonated.
 */
using System;

namespace Zaltavex.ExchangeMigratorLib.IMAP
{
    public class ImpersonificationException : Exception
    {
        public ImpersonificationException(string itemId)
            : base($"Unable to impersonificate as {itemId}")
        {
        }
    }
}
