using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorLib.Utils
{
    public class VObject
    {
        private const string CName = "name";
        private const string CValue = "value";
        private const string CParamName = "paramName";
        private const string CParamValue = "paramValue";

        // This function builds a regular expression for parsing vCard and iCalendar objects, following
        // RFC 2426 and 2445.
        private static string BuildLineRegex()
        {
            const string iana_token = "[-A-Za-z0-9_]+";
            // Unquoted parameter values may not contain control characters other than tab, DQUOTE,
            // ';', ':' or ','. Quoted ones exclude only control characters and DQUOTE.
            const string param_value = "((?<paramValue>[^\\x00-\\x08\\x0A-\\x1F\\x7F\";:,]*)|\"(?<paramValue>[^\\x00-\\x08\\x0A-\\x1F\\x7F\"]*)\")";
            const string param_name = "(?<paramName>" + iana_token + ")";
            const string param = param_name + "=" + param_value + "(," + param_value + ")*";
            const string name = "(?<name>" + iana_token + ")";
            // The value allows tab and further colons but no CR or LF, so it must be one unfolded
            // line.
            const string value = "(?<value>[^\\x00-\\x08\\x0A-\\x19]*)";
            // Anchored at both ends, so the whole string must be one content line. The first ':'
            // outside a quoted parameter ends the parameters.
            const string line = "^" + name + "(;" + param + ")*:" + value + "$";
            return line;
        }

        public class Line
        {
            public string name;
            public string value;
            /// <summary>
            /// These captures are flat over the whole line, so a multi-valued parameter misaligns
            /// them: "TEL;TYPE=work,voice:1" gives one paramName and two paramValues.
            /// </summary>
            public CaptureCollection paramNames;
            public CaptureCollection paramValues;
        }

        private static readonly Regex LineRegex = new Regex(BuildLineRegex(), RegexOptions.Compiled);

        /// <summary>
        /// Parses a vCard or iCalendar line object to a VObject.Line object.
        /// </summary>
        /// <returns>Returns the parsed value of the VObject.Line object or null 
        /// if the line can not be parsed or is a blank string.</returns>
        /// <param name="line">Line.</param>
        public static VObject.Line ParseLine(string line)
        {
            // An empty string never matches, because a name needs at least one character, so it
            // returns null.
            var match = LineRegex.Match(line);
            if (!match.Success)
            {
                return null;
            }
            VObject.Line parsedLine = new VObject.Line();
            parsedLine.name = match.Groups[CName].Value;
            parsedLine.value = match.Groups[CValue].Value;
            parsedLine.paramNames = match.Groups[CParamName].Captures;
            parsedLine.paramValues = match.Groups[CParamValue].Captures;
            return parsedLine;
        }

        /// <summary>
        /// Applies content line folding to the given line.
        /// </summary>
        /// <param name="line">The line to fold.</param>
        /// <returns>The folded line.</returns>
        public static string FoldLine(string line)
        {
            // The first line keeps 75 characters, and each continuation is a space plus 74
            // characters. A 200-character line becomes 75, " "+74, " "+51. Lengths count UTF-16
            // characters, not octets.
            if (line.Length < 76)
            {
                return line;
            }
            string CRLFWS = "\r\n ";
            for (int j = 75; j < line.Length; j += 77)
            {
                line = line.Insert(j, CRLFWS);
            }
            return line;
        }

        public static string GetParamValue(string value)
        {
            // Quote the parameter value if LineRegex would not parse it as the same when not quoted
            char[] specIndicators = { ';', ':', ',' };
            // Quoting keeps ';', ':' and ',' from being read as separators, e.g. a,b becomes
            // "a,b".
            if (value.IndexOfAny(specIndicators) != -1)
            {
                return "\"" + value + "\"";
            }
            return value;
        }

        /// <summary>
        /// Escapes a text value as the vCard and iCalendar text rules give (backslash, semicolon, comma, line break).
        /// </summary>
        /// <param name="value">The text to escape.</param>
        /// <returns>The escaped text.</returns>
        public static string EscapeText(string value)
        {
            // Backslash must be escaped first, or the backslashes added for ';' and ',' would be
            // doubled. CRLF is replaced before lone LF and CR, so it becomes one \n, not two. Null
            // returns null.
            return value?.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
        }

        public static string[] ParseLinesToArray(string vObject)
        {
            // Strip content line folding.  This will break folding of UTF8 characters in the middle of the character, but this
            // should be acceptable in most cases.  We will decode it into UTF8 later.
            // Split it into an array on the remaining CRLF.
            return vObject.Replace("\r\n ", "").Replace("\r\n\t", "").Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static List<string> ParseLines(string vObject)
        {
            return new List<string>(ParseLinesToArray(vObject));
        }

        public static string SerializeLines(List<string> lines)
        {
            // Lines are folded and joined with CRLF, with no CRLF after the last line.
            return string.Join("\r\n", lines.ConvertAll(s => FoldLine(s)));
        }
    }
}
