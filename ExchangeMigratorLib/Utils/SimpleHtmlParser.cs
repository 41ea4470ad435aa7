/*
 * Pulls plain text out of HTML one line at a time. GetText is a lazy iterator. It skips lines
 * until one contains "<body" (any case), then yields each later line with its leading and trailing
 * tags stripped. It stops at the first line containing "</body>". GetInnerText joins the non-empty
 * results with line breaks. The m_inBody flag belongs to the instance and is shared by every
 * enumeration of it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace Zaltavex.ExchangeMigratorLib.Utils
{
    public class SimpleHtmlParser
    {
        public IEnumerable GetText(string html)
        {
            // Because iterators run lazily, this reset happens when enumeration begins, not when
            // GetText is called.
            m_inBody = false;
            using (var reader = new StringReader(html))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {

                    if (m_inBody)
                    {
                        // The close check runs before yielding, so text on the same line is lost.
                        // For example, "bye</body>" yields nothing.
                        if (line.IndexOf("</body>", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            m_inBody = false;
                            break;
                        }
                        else
                        {
                            yield return ParseLine(line);
                        }
                    }
                    else
                    {
                        // Text on the opening tag's own line is never yielded. For example,
                        // "<body>Hi" gives nothing.
                        if (line.IndexOf("<body", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            m_inBody = true;
                        }
                    }
                }
            }
        }

        public string GetInnerText(string html)
        {
            var documentText = html;
            if (!string.IsNullOrEmpty(html))
            {
                var stringBuilder = new StringBuilder();
                foreach (var item in GetText(html))
                {
                    // Lines made only of tags come back from ParseLine as empty and are skipped.
                    // The cast is needed because GetText is not generic.
                    if (!string.IsNullOrEmpty(item as string))
                    {
                        stringBuilder.AppendLine(item as string);
                    }
                }
                documentText = stringBuilder.ToString();
            }
            else
            {
                // Null or empty input returns an empty string, so StringReader never receives
                // null.
                documentText = string.Empty;
            }

            return documentText;
        }

        private string ParseLine(string line)
        {
            string result = string.Empty;

            // Tags are stripped only at the line edges. "<p><b>Hi</b></p>" gives "Hi", but
            // "a<br>b" stays whole because the inner tag sits between text.
            Match match = m_lineParser.Match(line);
            if (match.Success)
            {
                result = match.Groups["TEXT"].Value;
            }

            // Only &nbsp; is converted; any other entity stays as written.
            return result.Replace("&nbsp;", " ");
        }

        private bool m_inBody = false;
        private static System.Text.RegularExpressions.Regex m_lineParser = new System.Text.RegularExpressions.Regex(
            @"^((<.*?>)*)(?<TEXT>.*?)((<.*?>)*)$", RegexOptions.IgnoreCase | RegexOptions.Multiline);

    }
}
