namespace Gurock.SmartInspect.Router
{
    /// <summary>Forwards the packets of the clients it takes to its connections.</summary>
    public interface IRoute
    {
        event ErrorEventHandler OnError;

        bool IsDefault { get; }

        void AddClient(IClient client);

        /// <summary>
        /// For a file connection, Route opens its output on the first forwarded packet, not in
        /// AddClient.
        /// </summary>
        void Forward(IClient client, Packet packet);

        void RemoveClient(IClient client);

        void Reset();
    }
}
