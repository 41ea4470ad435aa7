/*
 * Holds one folder record as name-to-value pairs built from two parallel arrays: a header of
 * column names and one row of values. Any mismatch between the arrays is logged and then thrown as
 * an exception.
 */
using Zaltavex.ZaltavexUtils.Log;
using Zaltavex.ExchangeMigratorLib.Exceptions;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using System;
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorLib.Groupware.Items
{
    public class GwFolder
    {
        Dictionary<string, string> m_values = new Dictionary<string, string>();
        Helper m_log = new Helper("Folder");

        public GwFolder(string[] param, string[] values)
        {
            if ((param != null) && (values != null) && (param.Length == values.Length))
            {
                // Each column name is paired with the value at the same index. A blank name drops
                // that column, and a repeated name makes Dictionary.Add throw ArgumentException.
                for (int index = 0; index < param.Length; index++)
                    if (!String.IsNullOrEmpty(param[index]))
                        m_values.Add(param[index], values[index]);
            }
            else
            {
                m_log.WriteLog(LogLevel.Error, "Folder constructor's parameters do not match");
                throw new ExchangeMigratorException("Folder constructor's parameters do not match");
            }
        }
    }
}
