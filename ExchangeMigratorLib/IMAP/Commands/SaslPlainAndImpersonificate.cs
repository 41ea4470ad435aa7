/*
 * Supplies ImapX with SASL PLAIN credentials that also name a user to act as. IwImapClient
 * installs this object at Login without authenticating, and Impersonate sets ImpersonatedUser
 * before it triggers the real login. At that point ToCommand builds the message, and
 * ProcessCommandResult logs the tagged outcome.
 */
using ImapX.Authentication;
using System;
using System.Text;
using System.Text.RegularExpressions;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Zaltavex.ZaltavexUtils.Log;

namespace Zaltavex.ExchangeMigratorLib.IMAP.Commands
{
    internal class SaslPlainAndImpersonificate : ImapCredentials
    {
        Helper m_log = new Helper("SaslPlainAndImpersonificate");
        private readonly string m_user;
        private readonly string m_pass;
        public string ImpersonatedUser { get; set; }

        public SaslPlainAndImpersonificate(string user, string pass)
        {
            m_user = user;
            m_pass = pass;
        }

        public override bool IsSupported(ImapX.Capability capabilities)
        {
            // The mechanism must be listed exactly as "PLAIN", because this Equals is ordinal and
            // case-sensitive.
            return Array.Exists(capabilities.AuthenticationMechanisms, s => s.Equals("PLAIN"));
        }

        public override void ProcessCommandResult(string data)
        {
            var match = m_resultRegex.Match(data);
            if (!match.Success)
            {
                return;
            }

            bool success = match.Groups.Count == 2 && match.Groups[1].Value.Equals("OK", StringComparison.OrdinalIgnoreCase);
            m_log.WriteLog(success ? LogLevel.Info : LogLevel.Error, success ? $"Successfuly authenticated and impersonated as {ImpersonatedUser}" : $"Failed to authenticate and impersonate as {ImpersonatedUser}");
        }

        public override string ToCommand(ImapX.Capability capabilities)
        {
            // Fields follow the SASL PLAIN layout separated by NUL characters: first the user to
            // act as, then the login user, then the password. The whole string is UTF-8 encoded
            // and then Base64 encoded.
            var combo = ImpersonatedUser + "\0" + m_user + "\0" + m_pass;
            var utf8 = Encoding.UTF8.GetBytes(combo);
            combo = Convert.ToBase64String(utf8);

            return "AUTHENTICATE PLAIN " + combo;
        }

        private static Regex m_resultRegex = new Regex(@"IMAPX\d+\ ([^ ]+)\ .*");
    }
}
