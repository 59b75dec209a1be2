/*
 * Sends router packets on to the protocols named in a connections string. The constructor parses
 * that string into Protocol objects, each stamped with this application's caption and machine name
 * and wired to report errors through DoError. Forward connects every protocol on the first packet
 * and then writes each packet to all of them under m_Lock. Dispose disconnects them and drops the
 * list.
 */
using System;
using System.Collections.Generic;

namespace Gurock.SmartInspect.Router
{
    public class Gateway : Traceable, IDisposable
    {
        #region Fields

        private object m_Lock;
        private string m_Connections;
        private IList<Protocol> m_Protocols;
        private int m_ClientCount;
        private bool m_IsOpen;

        #endregion

        #region Constructors

        public Gateway(string connections)
        {
            m_Lock = new object();
            m_Connections = connections;
            m_Protocols = new List<Protocol>();
            ParseConnections();
        }

        #endregion

        #region Methods

        protected override void DoError(Exception error)
        {
            Logging.Gateway.LogException(error);
            base.DoError(error);
        }

        #endregion

        #region Properties

        public string Connections
        {
            get
            {
                return m_Connections;
            }
        }

        #endregion

        #region Virtual Methods

        /// <summary>
        /// Close and the list reset take the same lock as Forward, so a write in progress finishes
        /// before the protocols are disconnected. The list is cleared even if Close throws.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (m_Lock)
                {
                    try
                    {
                        Close();
                    }
                    finally
                    {
                        m_Protocols.Clear();
                        m_Protocols = null;
                    }
                }
            }
        }

        #endregion

        #region Privates

        /// <summary>
        /// Parsing calls OnProtocol once for each protocol in the string. If it fails partway, the
        /// protocols already built are discarded before the exception is rethrown, so the
        /// constructor fails.
        /// </summary>
        private void ParseConnections()
        {
            ConnectionsParser parser = new ConnectionsParser();
            try
            {
                parser.Parse(m_Connections, OnProtocol);
            }
            catch (SmartInspectException)
            {
                m_Protocols.Clear();
                throw;
            }
        }

        private void OnProtocol(object sender, ConnectionsParserEventArgs args)
        {
            Protocol protocol = ProtocolFactory.GetProtocol(args.Protocol, args.Options);
            protocol.Error += HandleError;
            // Forwarded packets go out under the router's own caption and machine name, not the
            // sending client's.
            protocol.AppName = Application.Caption;
            protocol.HostName = Environment.MachineName;
            m_Protocols.Add(protocol);
        }

        private void HandleError(object sender, ErrorEventArgs e)
        {
            Logging.Gateway.EnterMethod(this, "HandleError");

            DoError(e.Exception);

            Logging.Gateway.LeaveMethod(this, "HandleError");
        }

        /// <summary>
        /// A ProtocolException from one protocol is reported and the loop moves on, so one failing
        /// target does not block the others. Other exception types still propagate to the caller.
        /// </summary>
        private void ForEach(Action<Protocol> action)
        {
            for (int i = 0; i < m_Protocols.Count; i++)
            {
                try
                {
                    action(m_Protocols[i]);
                }
                catch (ProtocolException error)
                {
                    DoError(error);
                }
            }
        }

        #endregion

        #region Open / Forward / Close

        private void Open()
        {
            Logging.Gateway.EnterMethod(this, "Open");

            ForEach(protocol => protocol.Connect());

            Logging.Gateway.LeaveMethod(this, "Open");
        }

        public void Forward(Packet packet)
        {
            Logging.Gateway.EnterMethod(this, "Forward");

            lock (m_Lock)
            {
                // The connection is opened lazily on the first packet. m_IsOpen is set before Open
                // runs, so a protocol that fails to connect is not retried here.
                if (!m_IsOpen)
                {
                    m_IsOpen = true;
                    Open();
                }

                ForEach(protocol => protocol.WritePacket(packet));
            }

            Logging.Gateway.LeaveMethod(this, "Forward");
        }

        private void Close()
        {
            Logging.Gateway.EnterMethod(this, "Close");

            ForEach(protocol => protocol.Disconnect());

            Logging.Gateway.LeaveMethod(this, "Close");
        }

        #endregion

        #region IDisposable members

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Only stores the count; nothing in this class reads or changes it.
        /// </summary>
        public int Clients
        {
            get
            {
                return m_ClientCount;
            }
            set
            {
                m_ClientCount = value;
            }
        }

        #endregion
    }
}
