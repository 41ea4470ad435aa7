/*
 * Wraps the X-SETUSER command, which switches an already logged-in session to another user. The
 * login must be non-empty. Every reply line overwrites Result, so it reflects whether the last
 * line ended with the completion text.
 */
using ImapX.Parsing;
using System;

namespace Zaltavex.ExchangeMigratorLib.IMAP
{
    internal class Impersonificate : CommandProcessor
    {
        public bool Result { get; private set; }
        private string m_userLogin;

        public Impersonificate(string userLogin)
        {
            if (string.IsNullOrEmpty(userLogin))
            {
                throw new ArgumentNullException($"{nameof(userLogin)} must be non-empty string");
            }
            m_userLogin = userLogin;
        }

        public string GetCommand()
        {
            return $"X-SETUSER {m_userLogin}";
        }

        public override void ProcessCommandResult(string data)
        {
            Result = data.EndsWith($"OK X-SETUSER completed", StringComparison.OrdinalIgnoreCase);
        }
    }
}
