/*
 * Handles the replies to the "x-zaltavex-server iwconnector" command that IwImapClient sends after
 * a SASL login. Every reply line is logged. Lines with no "IMAPX<digits> <word> " part are
 * ignored. Matching lines are checked until one reports OK.
 */
using ImapX.Parsing;
using System;
using System.Text.RegularExpressions;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Zaltavex.ZaltavexUtils.Log;

namespace Zaltavex.ExchangeMigratorLib.IMAP.Commands
{
    internal class IwConnector : CommandProcessor
    {
        private static Regex m_resultRegex = new Regex(@"IMAPX\d+\ ([^ ]+)\ .*");
        private Helper m_log = new Helper("IwConnector");
        public bool Success { get; private set; }

        public override void ProcessCommandResult(string data)
        {
            m_log.WriteLog(LogLevel.Verbose, data);
            var match = m_resultRegex.Match(data);
            if (!match.Success)
            {
                return;
            }

            if (!Success)
            {
                // Success latches, so once it is true later lines cannot reset it. Example:
                // "IMAPX7 OK done" captures "OK" and sets Success, while "IMAPX7 NO denied"
                // captures "NO" and leaves it false with an error logged.
                Success = match.Groups.Count == 2 && match.Groups[1].Value.Equals("OK", StringComparison.OrdinalIgnoreCase);
                m_log.WriteLog(Success ? LogLevel.Info : LogLevel.Error, Success ? $"Now we are IwConnector" : $"Failed to mimic IwConnector");
            }
        }

        public static string GetCommand()
        {
            return "x-zaltavex-server iwconnector";
        }
    }
}
