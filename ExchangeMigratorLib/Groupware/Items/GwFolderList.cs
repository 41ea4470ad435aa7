/*
 * Turns delimited text into GwFolder records. The first line names the columns, and each later
 * non-blank line becomes one folder built against those columns. Lines may end in CRLF or LF. A
 * row whose field count differs from the header makes GwFolder throw, and that exception leaves
 * the constructor.
 */
using Zaltavex.ZaltavexUtils.Log;
using Zaltavex.ExchangeMigratorLib.Exceptions;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using System;
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorLib.Groupware.Items
{
    public class GwFolderList
    {
        List<GwFolder> m_folders = new List<GwFolder>();
        private Helper m_log = new Helper("FolderList");

        public GwFolderList(string input)
            : this(input, 5, '&')
        {
        }

        public GwFolderList(string input, int validRows, char delimiter)
        {
            Parse(input, validRows, delimiter);
        }

        private void Parse(string input, int validRows, char delimiter)
        {
            // Null or empty input is rejected before any splitting, so callers always get either a
            // parsed list or an exception.
            if (String.IsNullOrEmpty(input))
            {
                m_log.WriteLog(LogLevel.Error, "Invalid input parameter in folder list");
                throw new ArgumentException("Invalid input parameter in folder list");
            }

            // Carriage returns are removed before splitting on newline. For example,
            // "id&name\r\n1&Inbox\r\n" gives the rows "id&name", "1&Inbox" and "", which yields a
            // header of id and name, one folder, and a trailing empty row that is skipped.
            System.String[] rows = (input.Replace("\r", "")).Split('\n');
            if ((rows != null) && (rows.Length > 0))
            {
                //parse columns of the first row - header
                System.String[] columns = rows[0].Split(delimiter);

                //process every row item from the server
                for (int index = 1; index < rows.Length; index++)
                    if (!String.IsNullOrEmpty(rows[index]))
                        m_folders.Add(new GwFolder(columns, rows[index].Split(delimiter)));
            }
        }
    }
}
