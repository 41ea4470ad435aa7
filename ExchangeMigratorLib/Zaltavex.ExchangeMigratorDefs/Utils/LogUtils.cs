using System;
using System.Text;
using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorDefs.Utils
{
    /// <summary>Texts for the log.</summary>
    public static class LogUtils
    {
        /// <summary>Type, message and stack of an exception and of each inner exception.</summary>
        public static string DumpException(Exception e)
        {
            if (e == null)
            {
                // null gives an empty string, so the result can always be concatenated or stored.
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            // Walks the InnerException chain outermost first and joins the entries with " ---> ".
            for (Exception cur = e; cur != null; cur = cur.InnerException)
            {
                if (cur != e)
                {
                    sb.Append(" ---> ");
                }
                sb.Append(cur.GetType().FullName).Append(": ").Append(cur.Message);
                // An exception that was never thrown has no stack; no empty line is added for it.
                if (!string.IsNullOrEmpty(cur.StackTrace))
                {
                    sb.AppendLine().Append(cur.StackTrace);
                }
            }
            return sb.ToString();
        }

        /// <summary>Result, error code and error message of one EWS response.</summary>
        public static string DumpExServerResponse(ServiceResponse response)
        {
            if (response == null)
            {
                // A null response still yields text, so the log line is never lost.
                return "no response";
            }
            return $"Result={response.Result}, ErrorCode={response.ErrorCode}, ErrorMessage={response.ErrorMessage}";
        }
    }
}
