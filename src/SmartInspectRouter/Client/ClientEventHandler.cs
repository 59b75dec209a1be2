/*
 * Declares the signature of handlers for client events: a sender and a ClientEventArgs.
 */
namespace Gurock.SmartInspect.Router
{
    public delegate void ClientEventHandler(object sender, ClientEventArgs args);
}
