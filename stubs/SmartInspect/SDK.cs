// Stand-in for the SmartInspect library's SDK, written from the SmartInspect
// Router's own calls: a client's log read from a socket or a named pipe.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;

using Gurock.SmartInspect;

namespace SmartInspect.SDK
{
    public interface ILog
    {
    }

    /// <summary>
    /// Sends its banner line, reads the client's, then yields the packets it
    /// reads until the client closes or this is disposed.
    /// </summary>
    public abstract class LogStream : ILog, IEnumerable<Packet>, IDisposable
    {
        private readonly Stream m_Stream;
        private readonly string m_Banner;

        protected LogStream(Stream stream, string banner)
        {
            m_Stream = stream;
            m_Banner = banner;
        }

        public IEnumerator<Packet> GetEnumerator()
        {
            if (!Handshake())
            {
                yield break;
            }
            Packet packet;
            while ((packet = ReadPacket()) != null)
            {
                yield return packet;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            m_Stream.Dispose();
        }

        private bool Handshake()
        {
            try
            {
                WriteLine(m_Stream, m_Banner);
                return ReadLine(m_Stream) != null;
            }
            catch (Exception error) when (IsClosed(error))
            {
                return false;
            }
        }

        private Packet ReadPacket()
        {
            try
            {
                return Packet.Read(m_Stream);
            }
            catch (Exception error) when (IsClosed(error))
            {
                return null;
            }
        }

        private static bool IsClosed(Exception error)
        {
            return error is IOException || error is ObjectDisposedException || error is SocketException;
        }

        internal static string ReadLine(Stream stream)
        {
            List<byte> line = new List<byte>();
            for (int b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
            {
                if (b < 0)
                {
                    return null;
                }
                line.Add((byte)b);
            }
            return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
        }

        internal static void WriteLine(Stream stream, string line)
        {
            byte[] data = Encoding.UTF8.GetBytes(line + "\n");
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }
    }

    public class LogSocket : LogStream
    {
        public LogSocket(Socket socket, string banner)
            : base(new NetworkStream(socket, true), banner)
        {
        }
    }

    public class LogPipe : LogStream
    {
        public LogPipe(NamedPipeServerStream stream, string banner)
            : base(stream, banner)
        {
        }
    }
}
