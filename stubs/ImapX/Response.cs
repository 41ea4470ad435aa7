// Stand-in for the ImapX fork's response reading: own code written from the callers in this repository; not the vendor's code.
using System;
using System.Collections.Generic;
using System.Text;

namespace ImapX
{
    /// <summary>One server response: its text chunks and the literals ({n}) between them.</summary>
    internal sealed class Response
    {
        /// <summary>Text chunks (literal markers removed) and byte[] literals, in order.</summary>
        public readonly List<object> Parts = new List<object>();

        /// <summary>The response as lines, literals split into their own lines (what a CommandProcessor sees).</summary>
        public readonly List<string> Lines = new List<string>();

        /// <summary>First line as received.</summary>
        public string Line => Lines.Count > 0 ? Lines[0] : string.Empty;

        /// <summary>"*", "+" or the tag.</summary>
        public string Tag
        {
            get
            {
                int space = Line.IndexOf(' ');
                return space < 0 ? Line : Line.Substring(0, space);
            }
        }

        /// <summary>For "* n WORD" the word, for "* WORD" the word (upper case).</summary>
        public string Kind
        {
            get
            {
                var words = Line.Split(new[] { ' ' }, 4);
                if (words.Length < 2)
                {
                    return string.Empty;
                }
                return (words.Length > 2 && long.TryParse(words[1], out _) ? words[2] : words[1]).ToUpperInvariant();
            }
        }

        /// <summary>The number of "* n WORD".</summary>
        public long Number
        {
            get
            {
                var words = Line.Split(' ');
                return words.Length > 1 && long.TryParse(words[1], out long n) ? n : -1;
            }
        }

        // ---- tokenizer over Parts: atoms and quoted strings as string, literals as byte[], lists as List<object> ----

        internal static readonly object Close = new object();
        internal static readonly object End = new object();
        private int m_part;
        private int m_pos;

        /// <summary>Tokens of the first line after skipping the first count tokens.</summary>
        public List<object> Tokens(int skip)
        {
            m_part = 0;
            m_pos = 0;
            var result = new List<object>();
            object token;
            while ((token = Next()) != End)
            {
                if (token != Close)
                {
                    result.Add(token);
                }
            }
            result.RemoveRange(0, Math.Min(skip, result.Count));
            return result;
        }

        private object Next()
        {
            while (true)
            {
                if (m_part >= Parts.Count)
                {
                    return End;
                }
                if (Parts[m_part] is byte[] literal)
                {
                    m_part++;
                    m_pos = 0;
                    return literal;
                }
                string text = (string)Parts[m_part];
                while (m_pos < text.Length && text[m_pos] == ' ')
                {
                    m_pos++;
                }
                if (m_pos >= text.Length)
                {
                    m_part++;
                    m_pos = 0;
                    continue;
                }
                char c = text[m_pos];
                if (c == '(')
                {
                    m_pos++;
                    var list = new List<object>();
                    object item;
                    while ((item = Next()) != Close && item != End)
                    {
                        list.Add(item);
                    }
                    return list;
                }
                if (c == ')')
                {
                    m_pos++;
                    return Close;
                }
                if (c == '"')
                {
                    return ReadQuoted(text);
                }
                return ReadAtom(text);
            }
        }

        private string ReadQuoted(string text)
        {
            var sb = new StringBuilder();
            m_pos++;
            while (m_pos < text.Length && text[m_pos] != '"')
            {
                if (text[m_pos] == '\\' && m_pos + 1 < text.Length)
                {
                    m_pos++;
                }
                sb.Append(text[m_pos++]);
            }
            m_pos++;
            return sb.ToString();
        }

        private string ReadAtom(string text)
        {
            int start = m_pos;
            int brackets = 0;
            while (m_pos < text.Length)
            {
                char c = text[m_pos];
                if (c == '[')
                {
                    brackets++;
                }
                else if (c == ']')
                {
                    brackets--;
                }
                else if (brackets <= 0 && (c == ' ' || c == ')'))
                {
                    break;
                }
                else if (brackets <= 0 && c == '(')
                {
                    // a flag with a parenthesised argument, e.g. \Class(IPF.Appointment)
                    if (m_pos == start || text[start] != '\\')
                    {
                        break;
                    }
                    int depth = 0;
                    do
                    {
                        depth += text[m_pos] == '(' ? 1 : text[m_pos] == ')' ? -1 : 0;
                        m_pos++;
                    }
                    while (m_pos < text.Length && depth > 0);
                    continue;
                }
                m_pos++;
            }
            return text.Substring(start, m_pos - start);
        }

        internal static string AsText(object token)
        {
            return token is byte[] bytes ? Encoding.UTF8.GetString(bytes) : token as string;
        }
    }
}
