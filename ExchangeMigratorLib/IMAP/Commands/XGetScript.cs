/*
 * Collects the script returned by X-GETSCRIPT one response line at a time. The first line matching
 * the length pattern announces the literal size in braces. Later lines are appended to Result
 * while a running character count grows. Collection stops once that count reaches the announced
 * size or a line starting with the tag prefix arrives.
 */
using ImapX.Parsing;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Zaltavex.ZaltavexUtils.Log;
using System;

namespace Zaltavex.ExchangeMigratorLib.IMAP.Commands
{
    internal class XGetScript : CommandProcessor
    {
        private static Regex m_lengthRegex = new Regex(@"\* X-GETSCRIPT \{(\d+)\}");
        private int m_expectedLength = 0;
        private int m_actualLength = 0;
        private static Helper m_log = new Helper("x-getscript");
        public List<string> Result { get; private set; } = new List<string>();

        public string GetCommand()
        {
            return "X-GETSCRIPT";
        }

        public override void ProcessCommandResult(string data)
        {
            // Each kept line adds its length plus two for its line break. Example: after "{10}" is
            // announced, "abc" brings the count to 5 and "defgh" brings it to 12. A third line is
            // then skipped because 12 >= 10.
            if (m_expectedLength < 0 || (m_actualLength > 0 && m_actualLength >= m_expectedLength) || data.StartsWith("IMAPX"))
            {
                m_log.WriteLog(LogLevel.Verbose, $"Skipping data {data}. Expected length: {m_expectedLength}, actual length: {m_actualLength}");
                return;
            }

            m_log.WriteLog(LogLevel.Verbose, $"Processing data {data}");

            if (m_expectedLength == 0)
            {
                var match = m_lengthRegex.Match(data);
                if (!match.Success)
                {
                    m_log.WriteLog(LogLevel.Verbose, $"Row doesn't match length regex");
                    return;
                }

                var lengthValue = match.Groups[1].Value;
                // If conversion throws, m_expectedLength stays 0, so the next line is again tried
                // as a length line.
                try
                {
                    m_expectedLength = Convert.ToInt32(lengthValue);
                }
                catch (Exception e)
                {
                    m_log.WriteLog(LogLevel.Error, $"Failed to convert {lengthValue} to number. Error: {e.Message}");
                }
                m_log.WriteLog(LogLevel.Verbose, $"Script length: {m_expectedLength}");
                return;
            }

            Result.Add(data);
            m_actualLength += data.Length + "\r\n".Length;
        }
    }
}
