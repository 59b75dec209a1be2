/*
 * Carries a client and, for packet events, the packet to listener event handlers. Listener passes
 * null as the packet for connect and disconnect events, so handlers must check Packet before using
 * it. Both properties can be changed after construction.
 */
using System;

namespace Gurock.SmartInspect.Router
{
    public class ListenerEventArgs : EventArgs
    {
        #region Fields

        private IClient m_Client;
        private Packet m_Packet;

        #endregion

        #region Constructors

        public ListenerEventArgs(IClient client, Packet packet)
        {
            m_Client = client;
            m_Packet = packet;
        }

        #endregion

        #region Properties

        public IClient Client
        {
            get
            {
                return m_Client;
            }
            set
            {
                m_Client = value;
            }
        }

        public Packet Packet
        {
            get
            {
                return m_Packet;
            }
            set
            {
                m_Packet = value;
            }
        }

        #endregion
    }
}
