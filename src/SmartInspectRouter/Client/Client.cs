/*
 * Base for a connected log source. Each instance gets a fresh GUID string as its Connection
 * identity when it is built, while the application and host names start empty and are filled in
 * later through their setters. Subclasses supply Address, which ToString returns.
 * Listener.DoPacket sets Connected to true on the first packet.
 */
using System;

namespace Gurock.SmartInspect.Router
{
    public abstract class Client : IClient
    {
        #region Fields

        private string m_AppName;
        private string m_HostName;
        private string m_Connection;

        #endregion

        #region Constructors

        public Client()
        {
            // Connection is unique per instance and has no setter, so it never changes after
            // construction.
            m_Connection = Guid.NewGuid().ToString();
            m_HostName = String.Empty;
            m_AppName = String.Empty;
        }

        #endregion

        #region Properties

        public string Connection
        {
            get
            {
                return m_Connection;
            }
        }

        public string AppName
        {
            get
            {
                return m_AppName;
            }
            set
            {
                m_AppName = value;
            }
        }

        public string HostName
        {
            get
            {
                return m_HostName;
            }
            set
            {
                m_HostName = value;
            }
        }

        public bool Connected { get; set; }

        #endregion

        #region Methods

        public override string ToString()
        {
            return Address;
        }

        #endregion

        #region Abstract

        public abstract string Address { get; }

        #endregion
    }
}
