// Stand-in for the SmartInspect library, written from the SmartInspect
// Router's own calls: a SmartInspect object sends the log entries of its
// sessions to the protocols that its connections string names.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Gurock.SmartInspect
{
    /// <summary>
    /// Ends at Fatal; the library's Level enum also has Control after it.
    /// </summary>
    public enum Level
    {
        Debug,
        Verbose,
        Message,
        Warning,
        Error,
        Fatal,
    }

    public class SmartInspect
    {
        private readonly object m_Lock = new object();
        private IList<Protocol> m_Protocols = new List<Protocol>();
        private string m_Connections = String.Empty;
        private bool m_Enabled;

        public SmartInspect()
        {
            AppName = String.Empty;
            Level = Level.Debug;
        }

        public static string Version
        {
            get { return typeof(SmartInspect).Assembly.GetName().Version.ToString(); }
        }

        public string AppName { get; set; }

        public Level Level { get; set; }

        public string Connections
        {
            get { return m_Connections; }
            set
            {
                List<Protocol> protocols = new List<Protocol>();
                new ConnectionsParser().Parse(value, (sender, args) =>
                    protocols.Add(ProtocolFactory.GetProtocol(args.Protocol, args.Options)));
                lock (m_Lock)
                {
                    if (m_Enabled)
                    {
                        Disconnect();
                    }
                    m_Protocols = protocols;
                    m_Connections = value;
                    if (m_Enabled)
                    {
                        Connect();
                    }
                }
            }
        }

        public bool Enabled
        {
            get { return m_Enabled; }
            set
            {
                lock (m_Lock)
                {
                    if (value != m_Enabled)
                    {
                        m_Enabled = value;
                        if (value)
                        {
                            Connect();
                        }
                        else
                        {
                            Disconnect();
                        }
                    }
                }
            }
        }

        public Session AddSession(string name)
        {
            return new Session(this, name);
        }

        internal void Send(Level level, string session, string title)
        {
            lock (m_Lock)
            {
                if (m_Enabled && level >= Level)
                {
                    LogEntry entry = new LogEntry(level, session, title,
                        DateTime.Now, AppName, Environment.MachineName);
                    ForEach(protocol => protocol.WritePacket(entry));
                }
            }
        }

        private void Connect()
        {
            ForEach(protocol =>
            {
                protocol.AppName = AppName;
                protocol.HostName = Environment.MachineName;
                protocol.Connect();
            });
        }

        private void Disconnect()
        {
            ForEach(protocol => protocol.Disconnect());
        }

        // A protocol's failure never reaches the application that logs.
        private void ForEach(Action<Protocol> action)
        {
            foreach (Protocol protocol in m_Protocols)
            {
                try
                {
                    action(protocol);
                }
                catch (ProtocolException)
                {
                }
            }
        }
    }

    public static class SiAuto
    {
        public static readonly SmartInspect Si = new SmartInspect();
    }

    public class Session
    {
        private readonly SmartInspect m_Parent;
        private readonly string m_Name;

        internal Session(SmartInspect parent, string name)
        {
            m_Parent = parent;
            m_Name = name;
        }

        /// <summary>
        /// Stored only: no log entry carries it in this stub, while the library sends a session's
        /// color with each entry.
        /// </summary>
        public Color Color { get; set; }

        public void EnterMethod(object instance, string methodName)
        {
            m_Parent.Send(Level.Debug, m_Name, "Enter: " + instance.GetType().Name + "." + methodName);
        }

        public void LeaveMethod(object instance, string methodName)
        {
            m_Parent.Send(Level.Debug, m_Name, "Leave: " + instance.GetType().Name + "." + methodName);
        }

        public void LogException(Exception error)
        {
            m_Parent.Send(Level.Error, m_Name, error.GetType().Name + ": " + error.Message);
        }

        public void LogWarning(string title)
        {
            m_Parent.Send(Level.Warning, m_Name, title);
        }

        public void LogMessage(string title)
        {
            m_Parent.Send(Level.Message, m_Name, title);
        }

        public void LogBool(string name, bool value)
        {
            m_Parent.Send(Level.Debug, m_Name, name + " = " + value);
        }

        public void LogString(string name, string value)
        {
            m_Parent.Send(Level.Debug, m_Name, name + " = \"" + value + "\"");
        }
    }
}
