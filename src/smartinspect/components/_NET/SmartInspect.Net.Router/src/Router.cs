/*
 * Connects listeners to routes. Listener connect, packet and disconnect events are passed to every
 * registered route under one lock, and listener and route errors are reported through DoError.
 * Start starts each listener and moves the state from Stopped to Started. Stop passes through
 * Stopping, stops listeners and resets routes from copied lists outside the lock, then sets
 * Stopped and wakes any other Stop call waiting on the lock. Only one route may be registered as
 * the default.
 */
using System.Collections.Generic;
using System.Threading;

namespace Gurock.SmartInspect.Router
{
    public class Router : Traceable
    {
        /// <summary>
        /// Set only by AddRoute for a route whose IsDefault is true, and cleared when that route is
        /// removed.
        /// </summary>
        private IRoute m_DefaultRoute;
        /// <summary>
        /// Created lazily by AddRoute; while it is null, the event handlers have no routes to call.
        /// </summary>
        private IList<IRoute> m_Routes;
        private IList<IListener> m_Listeners;
        /// <summary>
        /// Guards the route and listener lists and the state, and is also the monitor that Stop
        /// waits on and pulses.
        /// </summary>
        private object m_Lock;
        private RouterState m_State;

        public Router ()
        {
            m_Lock = new object ();
            m_State = RouterState.Stopped;
        }

        /// <summary>
        /// Read without taking the lock.
        /// </summary>
        public RouterState State
        {
            get { return m_State; }
        }

        protected override void DoError (System.Exception error)
        {
            Logging.Router.LogException (error);
            base.DoError (error);
        }

        public void AddRoute (IRoute route)
        {
            Logging.Router.EnterMethod (this, "AddRoute");

            if (route == null) {
                throw new System.ArgumentNullException ("route");
            }

            // Subscribed before the lock is taken, so route errors are reported through DoError.
            route.OnError += HandleError;

            lock (m_Lock) {
                if (m_Routes == null) {
                    m_Routes = new List<IRoute> ();
                }

                // Only one default route may be registered; a second one throws and is not added
                // to the list.
                if (route.IsDefault) {
                    if (m_DefaultRoute != null) {
                        throw new RouterException ("Default route already set");
                    }

                    m_DefaultRoute = route;
                }

                m_Routes.Add (route);
            }

            Logging.Router.LeaveMethod (this, "AddRoute");
        }

        public void RemoveRoute (IRoute route)
        {
            Logging.Router.EnterMethod (this, "RemoveRoute");

            if (route == null) {
                throw new System.ArgumentNullException ("route");
            }

            // Unsubscribed first, so this route's errors no longer reach the router.
            route.OnError -= HandleError;

            lock (m_Lock) {
                if (m_Routes != null) {
                    m_Routes.Remove (route);
                }

                if (route == m_DefaultRoute) {
                    m_DefaultRoute = null;
                }
            }

            Logging.Router.LeaveMethod (this, "RemoveRoute");
        }

        public void AddListener (IListener listener)
        {
            Logging.Router.EnterMethod (this, "AddListener");

            if (listener == null) {
                throw new System.ArgumentNullException ("listener");
            }

            // Connect, disconnect and packet events are passed on to the routes, and errors go to
            // DoError.
            listener.OnConnect += HandleConnect;
            listener.OnDisconnect += HandleDisconnect;
            listener.OnError += HandleError;
            listener.OnPacket += HandlePacket;

            lock (m_Lock) {
                if (m_Listeners == null) {
                    m_Listeners = new List<IListener> ();
                }

                m_Listeners.Add (listener);
            }

            Logging.Router.LeaveMethod (this, "AddListener");
        }

        public void RemoveListener (IListener listener)
        {
            Logging.Router.EnterMethod (this, "RemoveListener");

            if (listener == null) {
                throw new System.ArgumentNullException ("listener");
            }

            listener.OnConnect -= HandleConnect;
            listener.OnDisconnect -= HandleDisconnect;
            listener.OnError -= HandleError;
            listener.OnPacket -= HandlePacket;

            lock (m_Lock) {
                if (m_Listeners != null) {
                    m_Listeners.Remove (listener);
                }
            }

            Logging.Router.LeaveMethod (this, "RemoveListener");
        }

        /// <summary>
        /// A listener that fails to start is reported through DoError and the loop goes on, so the
        /// state becomes Started even if every listener failed. Calling Start while Started or
        /// Stopping throws.
        /// </summary>
        public void Start ()
        {
            Logging.Router.EnterMethod (this, "Start");

            lock (m_Lock) {
                if (m_State != RouterState.Stopped) {
                    throw new RouterException ("Router already running");
                }

                if (m_Listeners != null) {
                    foreach (IListener listener in m_Listeners) {
                        try {
                            listener.Start ();
                        } catch (System.Exception e) {
                            DoError (e);
                        }
                    }
                }

                m_State = RouterState.Started;
            }

            Logging.Router.LeaveMethod (this, "Start");
        }

        /// <summary>
        /// Only the call that finds the state Started does the work. A call finding Stopped returns
        /// at once, and a call finding Stopping waits on the lock until the working call pulses it.
        /// </summary>
        public void Stop ()
        {
            Logging.Router.EnterMethod (this, "Stop");

            IList<IListener> listeners = null;
            IList<IRoute> routes = null;

            lock (m_Lock) {
                // Stop all listeners and reset routes

                if (m_State == RouterState.Started) {
                    m_State = RouterState.Stopping;

                    // The copies let listeners and routes be stopped outside the lock, so event
                    // handlers that need the lock during shutdown can still run.
                    listeners = m_Listeners != null ? new List<IListener> (m_Listeners) : new List<IListener> ();
                    routes = m_Routes != null ? new List<IRoute> (m_Routes) : new List<IRoute> ();
                }
            }

            // Non-null only when this call moved the state to Stopping.
            if (listeners != null) {
                foreach (IListener listener in listeners) {
                    try {
                        listener.Stop ();
                    } catch (System.Exception e) {
                        DoError (e);
                    }
                }

                listeners.Clear ();
            }

            if (routes != null) {
                foreach (IRoute route in routes) {
                    try {
                        // Routes are reset one after another; a failure is reported and the loop
                        // goes on.
                        route.Reset ();
                    } catch (System.Exception e) {
                        DoError (e);
                    }
                }

                routes.Clear ();
            }

            lock (m_Lock) {
                // All listeners should be stopped now.
                // Synchronize handling of pending callbacks.
                if (listeners != null) {
                    // Stopped is set and waiters are woken under the same lock, so a waiting Stop
                    // sees the final state when it resumes.
                    m_State = RouterState.Stopped;
                    Logging.Router.LogWarning ("Signaling!");
                    Monitor.PulseAll (m_Lock);
                } else {
                    // Another Stop is already in progress.
                    // Wait until the other thread is done.
                    if (m_State == RouterState.Stopping) {
                        Logging.Router.LogWarning ("Waiting..");
                        // Wait releases the lock until the working Stop call pulses it.
                        Monitor.Wait (m_Lock);
                    }
                }
            }

            Logging.Router.LeaveMethod (this, "Stop");
        }

        /// <summary>
        /// Routes are called in list order while the lock is held, so adding or removing routes
        /// waits for forwarding to finish.
        /// </summary>
        private void HandlePacket (object sender, ListenerEventArgs args)
        {
            Logging.Router.EnterMethod (this, "HandlePacket");

            lock (m_Lock) {
                if (m_Routes != null) {
                    foreach (IRoute route in m_Routes) {
                        route.Forward (args.Client, args.Packet);
                    }
                }
            }

            Logging.Router.LeaveMethod (this, "HandlePacket");
        }

        /// <summary>
        /// Each route is offered the new client under the lock, and the route decides whether to
        /// accept it.
        /// </summary>
        private void HandleConnect (object sender, ListenerEventArgs args)
        {
            Logging.Router.EnterMethod (this, "HandleConnect");

            lock (m_Lock) {
                if (m_Routes != null) {
                    foreach (IRoute route in m_Routes) {
                        route.AddClient (args.Client);
                    }
                }
            }

            Logging.Router.LeaveMethod (this, "HandleConnect");
        }

        /// <summary>
        /// Every route is asked to drop the client, whether or not it accepted it.
        /// </summary>
        private void HandleDisconnect (object sender, ListenerEventArgs args)
        {
            Logging.Router.EnterMethod (this, "HandleDisconnect");

            lock (m_Lock) {
                if (m_Routes != null) {
                    foreach (IRoute route in m_Routes) {
                        route.RemoveClient (args.Client);
                    }
                }
            }

            Logging.Router.LeaveMethod (this, "HandleDisconnect");
        }

        /// <summary>
        /// Shared by listeners and routes. It logs on the listener log, then reports the exception
        /// through DoError.
        /// </summary>
        private void HandleError (object sender, ErrorEventArgs e)
        {
            Logging.Listener.EnterMethod (this, "HandleError");
            DoError (e.Exception);
            Logging.Listener.LeaveMethod (this, "HandleError");
        }
    }
}
