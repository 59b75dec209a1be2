/*
 * Carries one received packet and an SDK log object to event handlers. The constructor sets both
 * values once and they are read-only afterwards. Listener.HandlePacket reads only Packet.
 */
using System;

using SmartInspect;
using SDK = SmartInspect.SDK;

namespace Gurock.SmartInspect.Router
{
    public class ClientEventArgs : EventArgs
    {
        #region Fields

        private SDK.ILog m_Log;
        private Packet m_Packet;

        #endregion

        #region Constructors

        public ClientEventArgs(SDK.ILog log, Packet packet)
        {
            m_Log = log;
            m_Packet = packet;
        }

        #endregion

        #region Properties

        public Packet Packet
        {
            get
            {
                return m_Packet;
            }
        }

        public SDK.ILog Log
        {
            get
            {
                return m_Log;
            }
        }
        #endregion
    }
}
