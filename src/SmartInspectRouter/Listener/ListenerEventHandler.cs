/*
 * Declares the signature of listener event handlers: a sender and a ListenerEventArgs.
 */
namespace Gurock.SmartInspect.Router
{
    public delegate void ListenerEventHandler(object sender, ListenerEventArgs args);
}
