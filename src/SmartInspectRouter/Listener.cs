/*
 * Base for a source of client connections. Subclasses open and close the transport in ImplStart
 * and ImplStop, pass each accepted ClientNotifier to Accept, and call SetStopped when shutdown is
 * complete. The listener subscribes to each notifier's events and turns them into its own
 * OnConnect, OnPacket and OnDisconnect, raising OnConnect only on a client's first packet. State
 * moves from Stopped to Started in Start, from Started to Stopping in Stop, and back to Stopped
 * only in SetStopped.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace Gurock.SmartInspect.Router
{
    public abstract class Listener : Traceable, IListener
    {
        #region Events

        public event ListenerEventHandler OnConnect;
        public event ListenerEventHandler OnDisconnect;
        public event ListenerEventHandler OnPacket;

        #endregion

        #region Fields

        /// <summary>
        /// Guards m_State and m_Notifiers. It is also the monitor that Stop waits on and SetStopped
        /// pulses, and Lock and Unlock expose it to subclasses.
        /// </summary>
        private object m_Lock;
        /// <summary>
        /// The active notifiers: Accept adds them, each disconnect removes one, and Stop empties
        /// the list all at once.
        /// </summary>
        private IList<ClientNotifier> m_Notifiers;
        private ListenerState m_State;

        #endregion

        #region Constructors

        public Listener()
        {
            m_Lock = new object();
            m_Notifiers = new List<ClientNotifier>();
            m_State = ListenerState.Stopped;
        }

        #endregion

        #region Methods

        protected override void DoError(Exception error)
        {
            Logging.Listener.LogException(error);
            base.DoError(error);
        }

        public ListenerState State
        {
            get
            {
                return m_State;
            }
        }

        #endregion

        #region Abstracts

        protected abstract void ImplStart();

        protected abstract void ImplStop();

        #endregion

        #region Locking

        /// <summary>
        /// Lock and Unlock must be paired on the same thread, because Monitor.Exit requires the
        /// caller to hold the monitor.
        /// </summary>
        protected void Lock()
        {
            Monitor.Enter(m_Lock);
        }

        protected void Unlock()
        {
            Monitor.Exit(m_Lock);
        }

        #endregion

        #region Start / Stop

        public void Start()
        {
            Logging.Listener.EnterMethod(this, "Start");

            lock (m_Lock)
            {
                // Only a Stopped listener can start. Calling Start while Started or still Stopping
                // throws, so a restart has to wait for SetStopped.
                if (m_State != ListenerState.Stopped)
                {
                    throw new ListenerException(
                        "Listener already running");
                }
                // ImplStart runs under the lock and before the state changes, so if it throws, the
                // listener stays Stopped and can be started again.
                ImplStart();
                m_State = ListenerState.Started;
            }
            Logging.Listener.LeaveMethod(this, "Start");
        }

        public void Stop()
        {
            Logging.Listener.EnterMethod(this, "Stop");

            IList<ClientNotifier> notifiers = null;

            lock (m_Lock)
            {
                if (m_State == ListenerState.Started)
                {
                    m_State = ListenerState.Stopping;
                    // The list is copied and cleared under the lock so the notifiers can be
                    // stopped afterwards without holding the lock.
                    notifiers = new List<ClientNotifier>(m_Notifiers);
                    m_Notifiers.Clear();
                    ImplStop();
                }
            }

            if (notifiers != null)
            {
                foreach (ClientNotifier notifier in notifiers)
                {
                    // The handlers are detached before Stop, so a stopping notifier raises nothing
                    // into this listener and no OnDisconnect fires for its client.
                    notifier.OnPacket -= HandlePacket;
                    notifier.OnDisconnect -= HandleDisconnect;
                    notifier.OnError -= HandleError;
                    try
                    {
                        notifier.Stop();
                    }
                    catch (Exception error)
                    {
                        // A failure while stopping one notifier is reported and the loop
                        // continues, so the rest are still stopped.
                        DoError(error);
                    }
                }
                notifiers.Clear();
            }

            lock (m_Lock)
            {
                // Stop blocks until a subclass calls SetStopped, and Wait releases the lock while
                // it blocks. If SetStopped has already run, the state is no longer Stopping and no
                // wait happens.
                if (m_State == ListenerState.Stopping)
                {
                    Logging.Listener.LogWarning("Waiting..");
                    Monitor.Wait(m_Lock);
                }
            }
            Logging.Listener.LeaveMethod(this, "Stop");
        }

        /// <summary>
        /// The subclass must call this once its transport has shut down. Without it, State stays
        /// Stopping, Start keeps throwing, and any thread in Stop waits forever.
        /// </summary>
        protected void SetStopped()
        {
            Logging.Listener.EnterMethod(this, "SetStopped");
            lock (m_Lock)
            {
                m_State = ListenerState.Stopped;
                Logging.Listener.LogWarning("Signaling!");
                Monitor.PulseAll(m_Lock);
            }
            Logging.Listener.LeaveMethod(this, "SetStopped");
        }

        #endregion

        #region Notifier Management

        /// <summary>
        /// The notifier is subscribed and registered before it starts, so no event it raises is
        /// missed.
        /// </summary>
        protected void Accept(ClientNotifier notifier)
        {
            AddNotifier(notifier);
            notifier.Start();
        }

        private void AddNotifier(ClientNotifier notifier)
        {
            Logging.Listener.EnterMethod(this, "AddNotifier");

            notifier.OnPacket += HandlePacket;
            notifier.OnDisconnect += HandleDisconnect;
            notifier.OnError += HandleError;
            lock (m_Lock)
            {
                m_Notifiers.Add(notifier);
            }

            Logging.Listener.LeaveMethod(this, "AddNotifier");
        }

        private void RemoveNotifier(ClientNotifier notifier)
        {
            Logging.Listener.EnterMethod(this, "RemoveNotifier");

            notifier.OnPacket -= HandlePacket;
            notifier.OnDisconnect -= HandleDisconnect;
            notifier.OnError -= HandleError;
            lock (m_Lock)
            {
                m_Notifiers.Remove(notifier);
            }

            Logging.Listener.LeaveMethod(this, "RemoveNotifier");
        }

        /// <summary>
        /// The notifier is removed from the list before OnDisconnect is raised for its client.
        /// Senders that are not a ClientNotifier are ignored.
        /// </summary>
        private void HandleDisconnect(object sender, EventArgs e)
        {
            Logging.Listener.EnterMethod(this, "HandleDisconnect");

            ClientNotifier notifier = sender as ClientNotifier;
            if (notifier != null)
            {
                RemoveNotifier(notifier);
                DoDisconnect(notifier.Client);
            }

            Logging.Listener.LeaveMethod(this, "HandleDisconnect");
        }

        private void HandleError(object sender, ErrorEventArgs e)
        {
            Logging.Listener.EnterMethod(this, "HandleError");

            DoError(e.Exception);

            Logging.Listener.LeaveMethod(this, "HandleError");
        }

        private void HandlePacket(object sender, ClientEventArgs args)
        {
            Logging.Listener.EnterMethod(this, "HandlePacket");

            ClientNotifier notifier = sender as ClientNotifier;
            if (notifier != null)
            {
                DoPacket(notifier.Client, args.Packet);
            }

            Logging.Listener.LeaveMethod(this, "HandlePacket");
        }

        protected virtual void DoConnect(IClient client)
        {
            Logging.Listener.EnterMethod(this, "DoConnect");

            // The delegate is copied before the null check so a concurrent unsubscribe cannot null
            // it between the check and the call. Handlers run synchronously on the calling thread.
            ListenerEventHandler handler = OnConnect;
            if (handler != null)
            {
                handler(this, new ListenerEventArgs(client, null));
            }

            Logging.Listener.LeaveMethod(this, "DoConnect");
        }

        protected virtual void DoDisconnect(IClient client)
        {
            Logging.Listener.EnterMethod(this, "DoDisconnect");

            ListenerEventHandler handler = OnDisconnect;
            if (handler != null)
            {
                handler(this, new ListenerEventArgs(client, null));
            }

            Logging.Listener.LeaveMethod(this, "DoDisconnect");
        }

        protected virtual void DoPacket(IClient client, Packet packet)
        {
            Logging.Listener.EnterMethod(this, "DoPacket");

            // Connected works as a first-packet marker. For example, packets 1, 2 and 3 raise
            // Connect, Packet, Packet, Packet.
            if (!client.Connected)
            {
                client.Connected = true;
                DoConnect(client);
            }

            ListenerEventHandler handler = OnPacket;
            if (handler != null)
            {
                handler(this, new ListenerEventArgs(client, packet));
            }

            Logging.Listener.LeaveMethod(this, "DoPacket");
        }

        #endregion
    }
}
