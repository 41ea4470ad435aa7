// Stand-in for ImapX.EncodingHelpers.ImapUTF7 of the ImapX fork: own code written from the callers in this repository; not the vendor's code.
using System;
using System.Text;

namespace ImapX.EncodingHelpers
{
    /// <summary>Modified UTF-7 of RFC 3501 §5.1.3 (IMAP mailbox names).</summary>
    public static class ImapUTF7
    {
        public static string Decode(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            var sb = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                int end = c == '&' ? value.IndexOf('-', i + 1) : -1;
                if (end < 0)
                {
                    sb.Append(c);
                    continue;
                }
                if (end == i + 1)
                {
                    sb.Append('&');
                }
                else
                {
                    string b64 = value.Substring(i + 1, end - i - 1).Replace(',', '/');
                    b64 = b64.PadRight((b64.Length + 3) / 4 * 4, '=');
                    try
                    {
                        sb.Append(Encoding.BigEndianUnicode.GetString(Convert.FromBase64String(b64)));
                    }
                    catch (FormatException)
                    {
                        sb.Append(value, i, end - i + 1);
                    }
                }
                i = end;
            }
            return sb.ToString();
        }

        internal static string Encode(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            var sb = new StringBuilder();
            int i = 0;
            while (i < value.Length)
            {
                char c = value[i];
                if (c >= 0x20 && c <= 0x7e)
                {
                    sb.Append(c == '&' ? "&-" : c.ToString());
                    i++;
                    continue;
                }
                int start = i;
                while (i < value.Length && (value[i] < 0x20 || value[i] > 0x7e))
                {
                    i++;
                }
                string b64 = Convert.ToBase64String(Encoding.BigEndianUnicode.GetBytes(value.Substring(start, i - start)));
                sb.Append('&').Append(b64.TrimEnd('=').Replace('/', ',')).Append('-');
            }
            return sb.ToString();
        }
    }
}
