/*
 * A listener that is started and stopped, and raises events on connect, disconnect, each packet
 * and errors.
 */
namespace Gurock.SmartInspect.Router
{
    public interface IListener
    {
        event ListenerEventHandler OnConnect;
        event ListenerEventHandler OnDisconnect;
        event ListenerEventHandler OnPacket;
        event ErrorEventHandler OnError;

        void Start();

        void Stop();
    }
}
