// Stand-in for the SmartInspect library, written from the SmartInspect
// Router's own calls: the packets and their binary encoding are this
// stand-in's own, shared by the file and tcp protocols and LogStream.
using System;
using System.IO;
using System.Text;

namespace Gurock.SmartInspect
{
    public enum PacketType
    {
        LogHeader = 1,
        LogEntry = 2,
    }

    public abstract class Packet
    {
        public abstract PacketType PacketType { get; }

        protected abstract void WriteFields(BinaryWriter writer);

        protected abstract void ReadFields(BinaryReader reader);

        internal byte[] ToArray()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write((byte)PacketType);
                WriteFields(writer);
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>Reads the next packet, or null at the end of the stream.</summary>
        public static Packet Read(Stream stream)
        {
            int type = stream.ReadByte();
            Packet packet;
            switch (type)
            {
                case -1:
                    return null;
                case (int)PacketType.LogHeader:
                    packet = new LogHeader();
                    break;
                case (int)PacketType.LogEntry:
                    packet = new LogEntry();
                    break;
                default:
                    throw new SmartInspectException("Unknown packet type " + type);
            }
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                packet.ReadFields(reader);
            }
            return packet;
        }
    }

    public class LogHeader : Packet
    {
        public LogHeader()
        {
        }

        public LogHeader(string appName, string hostName)
        {
            AppName = appName ?? String.Empty;
            HostName = hostName ?? String.Empty;
        }

        public override PacketType PacketType
        {
            get { return PacketType.LogHeader; }
        }

        public string AppName { get; private set; }

        public string HostName { get; private set; }

        protected override void WriteFields(BinaryWriter writer)
        {
            writer.Write(AppName);
            writer.Write(HostName);
        }

        protected override void ReadFields(BinaryReader reader)
        {
            AppName = reader.ReadString();
            HostName = reader.ReadString();
        }
    }

    public class LogEntry : Packet
    {
        public LogEntry()
        {
        }

        public LogEntry(Level level, string session, string title,
            DateTime timestamp, string appName, string hostName)
        {
            Level = level;
            SessionName = session ?? String.Empty;
            Title = title ?? String.Empty;
            Timestamp = timestamp;
            AppName = appName ?? String.Empty;
            HostName = hostName ?? String.Empty;
        }

        public override PacketType PacketType
        {
            get { return PacketType.LogEntry; }
        }

        public Level Level { get; private set; }

        public string SessionName { get; private set; }

        public string Title { get; private set; }

        public DateTime Timestamp { get; private set; }

        public string AppName { get; private set; }

        public string HostName { get; private set; }

        protected override void WriteFields(BinaryWriter writer)
        {
            writer.Write((int)Level);
            writer.Write(SessionName);
            writer.Write(Title);
            writer.Write(Timestamp.ToBinary());
            writer.Write(AppName);
            writer.Write(HostName);
        }

        protected override void ReadFields(BinaryReader reader)
        {
            Level = (Level)reader.ReadInt32();
            SessionName = reader.ReadString();
            Title = reader.ReadString();
            Timestamp = DateTime.FromBinary(reader.ReadInt64());
            AppName = reader.ReadString();
            HostName = reader.ReadString();
        }
    }
}
