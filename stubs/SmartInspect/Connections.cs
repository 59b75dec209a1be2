// Stand-in for the SmartInspect library, written from the SmartInspect
// Router's own calls: one connections syntax, name(key="value", ...), ...
// where "" inside a value stands for one quote; the builder writes it and
// the parser reads it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Gurock.SmartInspect
{
    public class ConnectionsBuilder
    {
        private readonly StringBuilder m_Builder = new StringBuilder();
        private bool m_HasOptions;

        public void BeginProtocol(string protocol)
        {
            if (m_Builder.Length > 0)
            {
                m_Builder.Append(", ");
            }
            m_Builder.Append(protocol).Append('(');
            m_HasOptions = false;
        }

        public void AddOption(string key, string value)
        {
            if (m_HasOptions)
            {
                m_Builder.Append(", ");
            }
            m_Builder.Append(key).Append("=\"").Append(value.Replace("\"", "\"\"")).Append('"');
            m_HasOptions = true;
        }

        public void AddOption(string key, int value)
        {
            AddOption(key, value.ToString(CultureInfo.InvariantCulture));
        }

        public void AddOption(string key, bool value)
        {
            AddOption(key, value ? "true" : "false");
        }

        public void AddOption(string key, Level value)
        {
            AddOption(key, value.ToString().ToLowerInvariant());
        }

        public void EndProtocol()
        {
            m_Builder.Append(')');
        }

        public string Connections
        {
            get { return m_Builder.ToString(); }
        }
    }

    public delegate void ConnectionsParserEventHandler(object sender, ConnectionsParserEventArgs e);

    public class ConnectionsParserEventArgs : EventArgs
    {
        public ConnectionsParserEventArgs(string protocol, IDictionary<string, string> options)
        {
            Protocol = protocol;
            Options = options;
        }

        public string Protocol { get; private set; }

        public IDictionary<string, string> Options { get; private set; }
    }

    public class ConnectionsParser
    {
        private string m_Text;
        private int m_Position;

        /// <summary>Calls handler once for each protocol, in order.</summary>
        public void Parse(string connections, ConnectionsParserEventHandler handler)
        {
            m_Text = connections ?? String.Empty;
            m_Position = 0;
            while (More())
            {
                string protocol = ReadName('(');
                IDictionary<string, string> options =
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                while (!Accept(')'))
                {
                    if (options.Count > 0)
                    {
                        Expect(',');
                    }
                    options[ReadName('=')] = ReadValue();
                }
                handler(this, new ConnectionsParserEventArgs(protocol, options));
                if (More())
                {
                    Expect(',');
                }
            }
        }

        private bool More()
        {
            while (m_Position < m_Text.Length && Char.IsWhiteSpace(m_Text[m_Position]))
            {
                m_Position++;
            }
            return m_Position < m_Text.Length;
        }

        private bool Accept(char c)
        {
            if (More() && m_Text[m_Position] == c)
            {
                m_Position++;
                return true;
            }
            return false;
        }

        private void Expect(char c)
        {
            if (!Accept(c))
            {
                throw Error("'" + c + "' expected");
            }
        }

        private string ReadName(char delimiter)
        {
            int end = m_Text.IndexOf(delimiter, m_Position);
            if (end < 0)
            {
                throw Error("'" + delimiter + "' expected");
            }
            string name = m_Text.Substring(m_Position, end - m_Position).Trim();
            foreach (char c in name)
            {
                if (!Char.IsLetterOrDigit(c) && c != '_')
                {
                    throw Error("invalid name \"" + name + "\"");
                }
            }
            if (name.Length == 0)
            {
                throw Error("name expected");
            }
            m_Position = end + 1;
            return name;
        }

        private string ReadValue()
        {
            Expect('"');
            StringBuilder value = new StringBuilder();
            for (; m_Position < m_Text.Length; m_Position++)
            {
                char c = m_Text[m_Position];
                if (c == '"')
                {
                    if (m_Position + 1 >= m_Text.Length || m_Text[m_Position + 1] != '"')
                    {
                        m_Position++;
                        return value.ToString();
                    }
                    m_Position++;
                }
                value.Append(c);
            }
            throw Error("unterminated value");
        }

        private SmartInspectException Error(string message)
        {
            return new SmartInspectException(
                "Invalid connections string at " + m_Position + ": " + message);
        }
    }
}
