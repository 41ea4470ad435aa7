using System;
using System.Text;

namespace Zaltavex.ZaltavexUtils.Parsers
{
    public static class Conversions
    {
        /// <summary>Encodes a folder name into IMAP modified UTF-7: printable ASCII stays, '&amp;' becomes "&amp;-",
        /// other runs become '&amp;' + base64 of UTF-16BE (',' for '/', no padding) + '-'.</summary>
        public static string EncodeModifiedBase64(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            StringBuilder sb = new StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (c >= 0x20 && c <= 0x7e)
                {
                    sb.Append(c == '&' ? "&-" : c.ToString());
                    i++;
                    continue;
                }

                int start = i;
                // Surrogate halves are both above 0x7E, so a pair always stays in one run and is
                // never split between two base64 blocks.
                while (i < text.Length && (text[i] < 0x20 || text[i] > 0x7e))
                {
                    i++;
                }
                byte[] utf16 = Encoding.BigEndianUnicode.GetBytes(text.Substring(start, i - start));
                // For example, "é" gives the bytes 00 E9 and the base64 "AOk=", so it is written
                // as "&AOk-".
                sb.Append('&').Append(Convert.ToBase64String(utf16).TrimEnd('=').Replace('/', ',')).Append('-');
            }
            return sb.ToString();
        }
    }
}
