using System;
using System.Net;
using System.Net.Sockets;
using SmartInspect.SDK;

namespace Gurock.SmartInspect.Router
{
    /// <summary>
    /// Represents a wrapper enabling a <see cref="Listener" /> object to accept connections from
    /// <see cref="System.Net.Sockets.TcpClient">System.Net.Sockets.TcpClient</see> objects.
    /// </summary>
    public class TcpListener : Listener
    {
        /// <summary>Defines the desired backlog size for the listener object.</summary>
        private const int BACKLOG = 32;

        private static string m_Banner = Application.Banner;
        private Socket m_Listener;
        private IPAddress m_IpAddr;
        private int m_Port;

        /// <summary>
        /// Constructs a new <see cref="TcpListener" /> object.
        /// </summary>
        /// <param name="ipaddr">IP address used for socket binding.</param>
        /// <param name="port">Port used for socket binding.</param>
        public TcpListener (IPAddress ipaddr, int port)
        {
            m_IpAddr = ipaddr;
            m_Port = port;
        }

        /// <summary>Initializes the socket listener.</summary>
        protected override void ImplStart()
        {
            Logging.Listener.EnterMethod(this, "ImplStart");

            m_Listener = new Socket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            m_Listener.Bind (new IPEndPoint(m_IpAddr, m_Port));
            m_Listener.Listen (BACKLOG);

            BeginAccept(m_Listener);

            Logging.Listener.LeaveMethod(this, "ImplStart");
        }

        /// <summary>Closes the underlying listener object.</summary>
        protected override void ImplStop()
        {
            Logging.Listener.EnterMethod(this, "ImplStop");

            if (m_Listener != null)
            {
                try
                {
                    m_Listener.Close();
                }
                finally
                {
                    // The asynchronous callback will
                    // handle the SetStopped call.

                    m_Listener = null;
                }
            }
            else
            {
                SetStopped ();
            }

            Logging.Listener.LeaveMethod(this, "ImplStop");
        }

        /// <summary>
        /// Starts an asynchronous accept operation with the specified listener object.
        /// </summary>
        /// <param name="listener">The listener object to start the asynchronous accept operation with.</param>
        private void BeginAccept (Socket listener)
        {
            Logging.Listener.EnterMethod(this, "BeginAccept");

            listener.BeginAccept(this.EndAccept, listener);

            Logging.Listener.LeaveMethod(this, "BeginAccept");
        }

        /// <summary>
        /// Asynchronous callback function called after the completion of the async socket accept operation.
        /// </summary>
        /// <param name="result">Asynchron call status object.</param>
        private void EndAccept (IAsyncResult result)
        {
            Logging.Listener.EnterMethod(this, "EndAccept");

            Socket listener = result.AsyncState as Socket;

            if (listener != null)
            {
                bool stopped = false;

                try
                {
                    Socket client = listener.EndAccept(result);

                    Accept(
                        new ClientNotifier(new LogSocket (client, m_Banner),
                                           new TcpClient(client.RemoteEndPoint)));
                }
                // The underlying socket has been disposed
                catch (ObjectDisposedException)
                {
                    SetStopped();

                    stopped = true;
                }
                catch (Exception e)
                {
                    DoError(e);
                }

                if (!stopped)
                {
                    try
                    {
                        BeginAccept(listener);
                    }
                    // Stopped while this connection was accepted
                    catch (ObjectDisposedException)
                    {
                        SetStopped();
                    }
                }
            }

            Logging.Listener.LeaveMethod(this, "EndAccept");
        }
    }
}
