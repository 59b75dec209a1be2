// Stand-in for the SmartInspect library, written from the SmartInspect
// Router's own calls: the file, text and tcp protocols that a connections
// string names. An I/O failure in Connect, WritePacket or Disconnect throws
// ProtocolException; a protocol that is not connected connects on its next
// packet.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

using SmartInspect.SDK;

namespace Gurock.SmartInspect
{
    public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    public class SmartInspectException : Exception
    {
        public SmartInspectException(string message)
            : base(message)
        {
        }

        public SmartInspectException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    public class ProtocolException : SmartInspectException
    {
        public ProtocolException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    public static class ProtocolFactory
    {
        public static Protocol GetProtocol(string name, IDictionary<string, string> options)
        {
            // Only file, text and tcp exist in this stub and any other name throws, while the
            // SmartInspect library also has pipe and mem protocols.
            switch (name.ToLowerInvariant())
            {
                case "file":
                    return new FileProtocol(options);
                case "text":
                    return new TextProtocol(options);
                case "tcp":
                    return new TcpProtocol(options);
            }
            throw new SmartInspectException("Unknown protocol \"" + name + "\"");
        }
    }

    public abstract class Protocol
    {
        private readonly IDictionary<string, string> m_Options;
        private bool m_Connected;

        /// <summary>
        /// Every option key must be one the protocol lists, compared case-insensitively, or
        /// construction throws; in this stub that also rejects options the library accepts on every
        /// protocol, such as reconnect and backlog, and level everywhere but text.
        /// </summary>
        protected Protocol(IDictionary<string, string> options, params string[] keys)
        {
            foreach (string key in options.Keys)
            {
                if (!keys.Contains(key, StringComparer.OrdinalIgnoreCase))
                {
                    throw new SmartInspectException("Unknown option \"" + key + "\"");
                }
            }
            m_Options = options;
        }

        // For failures off the caller's thread; the protocols here fail
        // within the call and throw ProtocolException instead.
        public event ErrorEventHandler Error;

        public string AppName { get; set; }

        public string HostName { get; set; }

        protected abstract void InternalConnect();

        protected abstract void InternalWritePacket(Packet packet);

        protected abstract void InternalDisconnect();

        public void Connect()
        {
            Run(() =>
            {
                m_Connected = true;
                InternalConnect();
                InternalWritePacket(new LogHeader(AppName, HostName));
            });
        }

        public void WritePacket(Packet packet)
        {
            if (!m_Connected)
            {
                Connect();
            }
            Run(() => InternalWritePacket(packet));
        }

        public void Disconnect()
        {
            if (m_Connected)
            {
                Run(() =>
                {
                    m_Connected = false;
                    InternalDisconnect();
                });
            }
        }

        private void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception error) when (error is IOException
                || error is SocketException || error is UnauthorizedAccessException)
            {
                m_Connected = false;
                try
                {
                    InternalDisconnect();
                }
                catch (Exception)
                {
                }
                throw new ProtocolException(GetType().Name + ": " + error.Message, error);
            }
        }

        protected string GetString(string key, string defaultValue)
        {
            string value;
            return m_Options.TryGetValue(key, out value) ? value : defaultValue;
        }

        protected int GetInt(string key, int defaultValue)
        {
            string value = GetString(key, null);
            int result = defaultValue;
            if (value != null && !Int32.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                throw InvalidOption(key, value);
            }
            return result;
        }

        protected bool GetBool(string key, bool defaultValue)
        {
            string value = GetString(key, null);
            bool result = defaultValue;
            if (value != null && !Boolean.TryParse(value, out result))
            {
                throw InvalidOption(key, value);
            }
            return result;
        }

        /// <summary>A size in bytes from "10", "10KB", "10MB" or "10GB"; a plain number is in kilobytes.</summary>
        protected long GetSize(string key, long defaultValue)
        {
            string value = GetString(key, null);
            if (value == null)
            {
                return defaultValue;
            }
            string number = value.Trim().ToUpperInvariant();
            long factor = 1024;
            string[] units = { "KB", "MB", "GB" };
            for (int i = 0; i < units.Length; i++)
            {
                if (number.EndsWith(units[i]))
                {
                    factor = 1024L << (10 * i);
                    number = number.Substring(0, number.Length - 2);
                    break;
                }
            }
            long result;
            if (!Int64.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                throw InvalidOption(key, value);
            }
            return result * factor;
        }

        protected Level GetLevel(string key, Level defaultValue)
        {
            string value = GetString(key, null);
            Level result = defaultValue;
            if (value != null && (!Enum.TryParse(value, true, out result) || !Enum.IsDefined(typeof(Level), result)))
            {
                throw InvalidOption(key, value);
            }
            return result;
        }

        private static SmartInspectException InvalidOption(string key, string value)
        {
            return new SmartInspectException("Invalid value \"" + value + "\" for option \"" + key + "\"");
        }
    }

    /// <summary>
    /// Writes packets to a file (filename, append, maxsize, maxparts). A file
    /// that would grow past maxsize becomes part 1 (name.1.ext), part 1 part 2
    /// and so on; maxparts files are kept, this one included.
    /// </summary>
    public class FileProtocol : Protocol
    {
        private readonly string m_FileName;
        private readonly bool m_Append;
        private readonly long m_MaxSize;
        private readonly int m_MaxParts;
        private FileStream m_Stream;

        public FileProtocol(IDictionary<string, string> options)
            : this(options, "log.sil")
        {
        }

        /// <summary>
        /// No rotate, encrypt or key option is listed, though the library's file protocol takes
        /// them, so a connections string using them throws here.
        /// </summary>
        protected FileProtocol(IDictionary<string, string> options, string defaultFileName, params string[] keys)
            : base(options, keys.Concat(new[] { "filename", "append", "maxsize", "maxparts" }).ToArray())
        {
            m_FileName = GetString("filename", defaultFileName);
            m_Append = GetBool("append", false);
            m_MaxSize = GetSize("maxsize", 0);
            m_MaxParts = GetInt("maxparts", 0);
        }

        protected virtual byte[] Encode(Packet packet)
        {
            return packet.ToArray();
        }

        protected override void InternalConnect()
        {
            m_Stream = new FileStream(m_FileName, m_Append ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.Read);
        }

        protected override void InternalWritePacket(Packet packet)
        {
            byte[] data = Encode(packet);
            if (data == null)
            {
                return;
            }
            if (m_MaxSize > 0 && m_Stream.Length > 0 && m_Stream.Length + data.Length > m_MaxSize)
            {
                Rotate();
            }
            m_Stream.Write(data, 0, data.Length);
            m_Stream.Flush();
        }

        private void Rotate()
        {
            m_Stream.Dispose();
            for (int part = m_MaxParts - 1; part > 0; part--)
            {
                string source = part > 1 ? GetPartName(part - 1) : m_FileName;
                if (File.Exists(source))
                {
                    File.Delete(GetPartName(part));
                    File.Move(source, GetPartName(part));
                }
            }
            m_Stream = new FileStream(m_FileName, FileMode.Create, FileAccess.Write, FileShare.Read);
            InternalWritePacket(new LogHeader(AppName, HostName));
        }

        private string GetPartName(int part)
        {
            return Path.Combine(Path.GetDirectoryName(m_FileName),
                Path.GetFileNameWithoutExtension(m_FileName) + "." + part + Path.GetExtension(m_FileName));
        }

        protected override void InternalDisconnect()
        {
            if (m_Stream != null)
            {
                m_Stream.Dispose();
                m_Stream = null;
            }
        }
    }

    /// <summary>Writes one readable line per log entry at or above its level.</summary>
    public class TextProtocol : FileProtocol
    {
        private readonly Level m_Level;

        public TextProtocol(IDictionary<string, string> options)
            : base(options, "log.txt", "level")
        {
            m_Level = GetLevel("level", Level.Debug);
        }

        protected override byte[] Encode(Packet packet)
        {
            LogEntry entry = packet as LogEntry;
            if (entry == null || entry.Level < m_Level)
            {
                return null;
            }
            // The line layout is fixed here; the library's text protocol lets a pattern option set
            // it, and that option throws as unknown in this stub.
            return Encoding.UTF8.GetBytes(String.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}@{3}] {4}: {5}{6}", entry.Timestamp, entry.Level,
                entry.AppName, entry.HostName, entry.SessionName, entry.Title, Environment.NewLine));
        }
    }

    /// <summary>
    /// Sends packets to a LogSocket (host, port): reads its banner line,
    /// sends its own, then the packets.
    /// </summary>
    public class TcpProtocol : Protocol
    {
        private readonly string m_Host;
        private readonly int m_Port;
        private TcpClient m_Client;
        private Stream m_Stream;

        public TcpProtocol(IDictionary<string, string> options)
            : base(options, "host", "port")
        {
            m_Host = GetString("host", "127.0.0.1");
            m_Port = GetInt("port", 4228);
        }

        protected override void InternalConnect()
        {
            m_Client = new TcpClient();
            m_Client.Connect(m_Host, m_Port);
            m_Stream = m_Client.GetStream();
            if (LogStream.ReadLine(m_Stream) == null)
            {
                throw new IOException("Connection closed before the banner");
            }
            LogStream.WriteLine(m_Stream, "SmartInspect v" + SmartInspect.Version);
        }

        protected override void InternalWritePacket(Packet packet)
        {
            byte[] data = packet.ToArray();
            m_Stream.Write(data, 0, data.Length);
        }

        protected override void InternalDisconnect()
        {
            if (m_Client != null)
            {
                m_Client.Close();
                m_Client = null;
            }
        }
    }
}
