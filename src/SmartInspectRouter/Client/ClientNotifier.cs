/*
 * Reads packets from one client's log on a worker thread and turns them into events. Start
 * launches the thread that runs Run. Run enumerates the log, and DoPacket either stores header
 * details on the client or raises OnPacket. When the log ends or fails, Run disposes it, marks the
 * notifier Stopped, wakes any waiting Stop call and then raises OnDisconnect. Stop and Run share
 * m_Lock, which guards m_State and m_Log and also serves as the monitor that Stop waits on.
 */
using System;
using System.Threading;
using System.Collections.Generic;

using SmartInspect;
using SDK = SmartInspect.SDK;

namespace Gurock.SmartInspect.Router
{
    public class ClientNotifier : Traceable
    {
        #region Events

        public event ClientEventHandler OnPacket;
        public event EventHandler OnDisconnect;

        #endregion

        #region Fields

        /// <summary>
        /// Guards m_State and m_Log, and is the monitor that Stop waits on until Run pulses it.
        /// </summary>
        private object m_Lock;
        private IClient m_Client;
        private SDK.ILog m_Log;
        private ClientNotifierState m_State;
        private Thread m_Thread;

        #endregion

        #region Constructors

        public ClientNotifier(SDK.ILog log, IClient client)
        {
            m_Log = log;
            m_Client = client;
            m_State = ClientNotifierState.Unstarted;
            m_Lock = new object();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Logs the error to the Notifier session before passing it on to the base class handling.
        /// </summary>
        protected override void DoError(Exception error)
        {
            Logging.Notifier.LogException(error);
            base.DoError(error);
        }

        public ClientNotifierState State
        {
            get
            {
                return m_State;
            }
        }

        public IClient Client
        {
            get
            {
                return m_Client;
            }
        }

        public void Start()
        {
            Logging.Notifier.EnterMethod(this, "Start");
            lock (m_Lock)
            {
                // Only an Unstarted notifier can start, so a stopped notifier cannot be restarted
                // and needs a new instance.
                if (m_State != ClientNotifierState.Unstarted)
                {
                    throw new ClientException("Notifier already started");
                }

                m_Thread = new Thread(Run);
                m_Thread.Start();
                // Running is set after Thread.Start while the lock is still held. Run must take
                // the same lock to set Stopped, so Running can never overwrite Stopped even if the
                // thread ends at once.
                m_State = ClientNotifierState.Running;
            }
            Logging.Notifier.LeaveMethod(this, "Start");
        }

        public void Stop()
        {
            Logging.Notifier.EnterMethod(this, "Stop");
            lock (m_Lock)
            {
                // Only a Stop call made while Running disposes the log. A later Stop call that
                // finds the state Stopping just waits, and Stop on an Unstarted or Stopped
                // notifier returns at once.
                if (m_State == ClientNotifierState.Running)
                {
                    m_State = ClientNotifierState.Stopping;
                    Shutdown();
                }

                if (m_State == ClientNotifierState.Stopping)
                {
                    Logging.Notifier.LogWarning("Waiting..");
                    // Monitor.Wait releases m_Lock, which lets Run's finally block take it, set
                    // Stopped and PulseAll, waking every waiting Stop call.
                    Monitor.Wait(m_Lock);
                }
            }
            Logging.Notifier.LeaveMethod(this, "Stop");
        }

        private void Run()
        {
            Logging.Notifier.EnterMethod(this, "Run");
            try
            {
                try
                {
                    // Each packet is handled on this thread before the next one is read, so a slow
                    // OnPacket handler delays reading.
                    foreach (Packet packet in (IEnumerable<Packet>)m_Log)
                    {
                        DoPacket(packet);
                    }
                }
                catch (Exception error)
                {
                    // An error ends the loop. It is reported, and the notifier then shuts down the
                    // same way as after a normal end of the log.
                    DoError(error);
                }
            }
            finally
            {
                try
                {
                    lock (m_Lock)
                    {
                        try
                        {
                            // Shutdown may already have run from Stop; the null check on m_Log
                            // makes this second call do nothing.
                            Shutdown();
                        }
                        finally
                        {
                            m_State = ClientNotifierState.Stopped;
                            Logging.Notifier.LogWarning("Signaling!");
                            Monitor.PulseAll(m_Lock);
                        }
                    }
                }
                finally
                {
                    // Raised outside the lock and after the state is Stopped, so a handler that
                    // calls Stop returns at once instead of waiting.
                    DoDisconnect();
                }
            }
            Logging.Notifier.LeaveMethod(this, "Run");
        }

        private void Shutdown()
        {
            Logging.Notifier.EnterMethod(this, "Shutdown");
            // Dispose errors are swallowed, and m_Log is cleared in every case, so a failing
            // dispose still counts as shut down.
            if (m_Log != null)
            {
                try
                {
                    try
                    {
                        ((IDisposable)m_Log).Dispose();
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    m_Log = null;
                }
            }
            Logging.Notifier.LeaveMethod(this, "Shutdown");
        }

        private void DoDisconnect()
        {
            Logging.Notifier.EnterMethod(this, "DoDisconnect");
            EventHandler handler = OnDisconnect;
            if (handler != null)
            {
                handler(this, null);
            }
            Logging.Notifier.LeaveMethod(this, "DoDisconnect");
        }

        private void DoPacket(Packet packet)
        {
            Logging.Notifier.EnterMethod(this, "DoPacket");
            // Header packets are not passed on to OnPacket; they only set the client's AppName and
            // HostName, which HostFilter and HostTrigger read.
            if (packet.PacketType == PacketType.LogHeader)
            {
                LogHeader header = packet as LogHeader;
                m_Client.AppName = header.AppName;
                m_Client.HostName = header.HostName;
            }
            else
            {
                // The handler is copied to a local first, so a handler that unsubscribes between
                // the null check and the call cannot cause a null call.
                ClientEventHandler handler = OnPacket;
                if (handler != null)
                {
                    handler(this, new ClientEventArgs(m_Log, packet));
                }
            }
            Logging.Notifier.LeaveMethod(this, "DoPacket");
        }

        #endregion
    }
}
