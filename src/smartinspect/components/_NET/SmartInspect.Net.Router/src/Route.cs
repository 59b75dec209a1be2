/*
 * Groups the clients a router hands it into gateways, one per distinct combination of trigger
 * expansions, and forwards each client's packets to that client's gateway. AddClient checks the
 * optional filter group and computes a key from the triggers. It then reuses or creates a gateway
 * whose connection string has the trigger names replaced by the client's values. Gateways are
 * counted through their Clients field and disposed when their last client leaves or when Reset
 * empties the route. One lock object guards the tables, triggers and filters, while forwarding and
 * gateway disposal run outside it.
 */
using System.Collections.Generic;
using System.Text;

namespace Gurock.SmartInspect.Router
{
    /// <summary> Provides the default implementation for <see cref="IRoute" />.</summary>
    public class Route : Traceable, IRoute
    {
        private bool m_IsDefault;
        /// <summary>
        /// Guards the three tables, the trigger list and the filter group, and each method that
        /// touches them takes it.
        /// </summary>
        private object m_Lock;
        /// <summary>
        /// Connection string template; trigger names inside it are replaced per client in
        /// ExpandConnections.
        /// </summary>
        private string m_Connections;
        /// <summary>
        /// Stays null until the first AddFilter, and while it is null every client is accepted.
        /// </summary>
        private FilterGroup m_Filter;
        private IList<Gateway> m_Gateways;
        /// <summary>
        /// Lets Forward and RemoveClient find a client's gateway directly by client.
        /// </summary>
        private IDictionary<IClient, Gateway> m_ClientTable;
        /// <summary>
        /// Keyed by the dot-joined trigger expansions. With no triggers every key is the same empty
        /// string, so all accepted clients share one gateway.
        /// </summary>
        private IDictionary<string, Gateway> m_TriggersTable;
        /// <summary>
        /// Created lazily by AddTrigger, and its order decides the order of parts in each key.
        /// </summary>
        private IList<ITrigger> m_Triggers;

        /// <summary> Initializes a new instance.</summary>
        public Route(string connections)
        {
            // Runs before any field is assigned, so an exception from parsing or protocol lookup
            // means no route is returned.
            ValidateConnections(connections);
            this.m_Connections = connections;
            this.m_Lock = new object();
            this.m_TriggersTable = new Dictionary<string, Gateway>();
            this.m_Gateways = new List<Gateway>();
            this.m_ClientTable = new Dictionary<IClient, Gateway>();
        }

        private void ValidateConnections(string connections)
        {
            Logging.Route.EnterMethod(this, "ValidateConnections");
            Logging.Route.LogMessage(connections);
            ConnectionsParser parser = new ConnectionsParser();
            // OnProtocol is handed to the parser as the callback for the protocol entries it
            // reads.
            parser.Parse(connections, this.OnProtocol);
            Logging.Route.LeaveMethod(this, "ValidateConnections");
        }

        private void OnProtocol(object sender, ConnectionsParserEventArgs args)
        {
            // The returned protocol is not kept. The call only puts each protocol name and options
            // through the factory during validation.
            ProtocolFactory.GetProtocol(args.Protocol, args.Options);
        }

        /// <summary>
        /// Logs the error on the route log before passing it to the base handling.
        /// </summary>
        protected override void DoError(System.Exception error)
        {
            Logging.Route.LogException(error);
            base.DoError(error);
        }

        public bool IsDefault
        {
            get { return this.m_IsDefault; }
            set { this.m_IsDefault = value; }
        }

        /// <summary>
        /// Filter check, key lookup and gateway creation all run under one lock. Two clients with
        /// the same key that arrive at once therefore share one gateway instead of creating two.
        /// </summary>
        public void AddClient(IClient client)
        {
            Logging.Route.EnterMethod(this, "AddClient");
            lock (this.m_Lock)
            {
                // Denied clients never enter the client table, so later Forward and RemoveClient
                // calls for them do nothing.
                if (this.m_Filter == null || this.m_Filter.Accepts(client))
                {
                    string key = this.ExpandTriggers(client);
                    Gateway gateway;
                    if (!this.m_TriggersTable.TryGetValue(key, out gateway))
                    {
                        gateway = this.CreateGateway(client);
                        // Gateway errors are passed up through this route's own DoError.
                        gateway.OnError += this.HandleError;
                        this.m_Gateways.Add(gateway);
                        this.m_TriggersTable[key] = gateway;
                    }
                    // Counts this client into the gateway; RemoveClient decrements the count and
                    // disposes the gateway at zero.
                    ++gateway.Clients;
                    this.m_ClientTable[client] = gateway;
                }
                else
                {
                    Logging.Filter.LogWarning("Denied!");
                }
            }
            Logging.Route.LeaveMethod(this, "AddClient");
        }

        private void HandleError(object sender, ErrorEventArgs e)
        {
            Logging.Route.EnterMethod(this, "HandleError");
            this.DoError(e.Exception);
            Logging.Route.LeaveMethod(this, "HandleError");
        }

        private Gateway CreateGateway(IClient client)
        {
            string connections = this.ExpandConnections(client);
            return new Gateway(connections);
        }

        /// <summary>
        /// Joins each trigger's expansion for the client with dots, in list order. For example,
        /// triggers expanding to "appA" and "host1" give "appA.host1".
        /// </summary>
        private string ExpandTriggers(IClient client)
        {
            if (this.m_Triggers == null || this.m_Triggers.Count == 0)
                return string.Empty;
            StringBuilder stringBuilder = new StringBuilder();
            foreach (ITrigger trigger in this.m_Triggers)
            {
                if (stringBuilder.Length > 0)
                    stringBuilder.Append('.');
                stringBuilder.Append(trigger.Expand(client));
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Replaces every occurrence of each trigger's Name in the template with that trigger's
        /// expansion for the client, one trigger after another in list order. With no triggers, the
        /// template is returned unchanged.
        /// </summary>
        private string ExpandConnections(IClient client)
        {
            if (this.m_Triggers == null || this.m_Triggers.Count == 0)
                return this.m_Connections;
            StringBuilder stringBuilder = new StringBuilder(this.m_Connections);
            foreach (ITrigger trigger in this.m_Triggers)
                stringBuilder.Replace(trigger.Name, trigger.Expand(client));
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Only the lookup is locked and the packet is forwarded outside the lock. Clients that are
        /// not in the table are ignored.
        /// </summary>
        public void Forward(IClient client, Packet packet)
        {
            Logging.Route.EnterMethod(this, "Forward");
            Gateway gateway = null;
            lock (this.m_Lock)
                this.m_ClientTable.TryGetValue(client, out gateway);
            if (gateway != null)
                gateway.Forward(packet);
            Logging.Route.LeaveMethod(this, "Forward");
        }

        /// <summary>
        /// The gateway leaves the tables under the lock, but is disposed after the lock is
        /// released, and only when this client was its last one.
        /// </summary>
        public void RemoveClient(IClient client)
        {
            Logging.Route.EnterMethod(this, "RemoveClient");
            Gateway gateway = null;
            bool unused = false;
            lock (this.m_Lock)
            {
                this.m_ClientTable.TryGetValue(client, out gateway);
                if (gateway != null)
                {
                    this.m_ClientTable.Remove(client);
                    if (--gateway.Clients == 0)
                    {
                        unused = true;
                        this.m_Gateways.Remove(gateway);
                        // The triggers key is recomputed for the client to find the entry to drop.
                        this.m_TriggersTable.Remove(this.ExpandTriggers(client));
                    }
                }
            }
            if (unused)
                gateway.Dispose();
            Logging.Route.LeaveMethod(this, "RemoveClient");
        }

        /// <summary>
        /// Snapshots the gateways and empties all tables under the lock, then disposes each gateway
        /// outside it. Triggers, filters and the connection string are kept.
        /// </summary>
        public void Reset()
        {
            Logging.Route.EnterMethod(this, "Reset");
            List<Gateway> gateways;
            lock (this.m_Lock)
            {
                gateways = new List<Gateway>(this.m_Gateways);
                this.Clear();
            }
            gateways.ForEach(g => g.Dispose());
            Logging.Route.LeaveMethod(this, "Reset");
        }

        /// <summary>
        /// Must be called with the lock held. It only empties the tables and leaves gateway
        /// disposal to the caller.
        /// </summary>
        private void Clear()
        {
            this.m_ClientTable.Clear();
            this.m_TriggersTable.Clear();
            this.m_Gateways.Clear();
        }

        /// <summary>
        /// A new trigger only shapes gateways created afterwards; existing gateways keep the key
        /// and connection string they were built with.
        /// </summary>
        public void AddTrigger(ITrigger trigger)
        {
            Logging.Route.EnterMethod(this, "AddTrigger");
            if (trigger == null)
                throw new System.ArgumentNullException("trigger");
            lock (this.m_Lock)
            {
                if (this.m_Triggers == null)
                    this.m_Triggers = new List<ITrigger>();
                this.m_Triggers.Add(trigger);
            }
            Logging.Route.LeaveMethod(this, "AddTrigger");
        }

        public void RemoveTrigger(ITrigger trigger)
        {
            Logging.Route.EnterMethod(this, "RemoveTrigger");
            if (trigger == null)
                throw new System.ArgumentNullException("trigger");
            lock (this.m_Lock)
            {
                if (this.m_Triggers != null)
                    this.m_Triggers.Remove(trigger);
            }
            Logging.Route.LeaveMethod(this, "RemoveTrigger");
        }

        /// <summary>
        /// The first filter creates a FilterAll group that holds all later filters. RemoveFilter
        /// takes filters out of the group but leaves the group in place.
        /// </summary>
        public void AddFilter(IFilter filter)
        {
            Logging.Route.EnterMethod(this, "AddFilter");
            if (filter == null)
                throw new System.ArgumentNullException("filter");
            lock (this.m_Lock)
            {
                if (this.m_Filter == null)
                    this.m_Filter = new FilterAll();
                this.m_Filter.Add(filter);
            }
            Logging.Route.LeaveMethod(this, "AddFilter");
        }

        public void RemoveFilter(IFilter filter)
        {
            Logging.Route.EnterMethod(this, "RemoveFilter");
            if (filter == null)
                throw new System.ArgumentNullException("filter");
            lock (this.m_Lock)
            {
                if (this.m_Filter != null)
                    this.m_Filter.Remove(filter);
            }
            Logging.Route.LeaveMethod(this, "RemoveFilter");
        }
    }
}
