using System.Net;

namespace Gurock.SmartInspect.Router
{
    /// <summary>
    /// Provides a <see cref="Client" /> implementation wrapping a
    /// <see cref="System.Net.Sockets.TcpClient">System.Net.Sockets.TcpClient</see> object.
    /// </summary>
    public class TcpClient : Client
    {
        private readonly EndPoint m_EndPoint;
        private string m_Address;

        /// <summary>Initializes a new <see cref="TcpClient" /> object.</summary>
        /// <param name="endPoint">Socket <see cref="EndPoint" /> of the new client object.</param>
        public TcpClient(EndPoint endPoint)
        {
            m_EndPoint = endPoint;
        }

        public override string Address
        {
            get
            {
                // The endpoint string is computed on first access and cached. A null endpoint
                // fails here, not in the constructor.
                if (m_Address == null)
                {
                    m_Address = m_EndPoint.ToString();
                }

                return m_Address;
            }
        }
    }
}
