/*
 * Lists the three states of a listener: stopped, started and stopping.
 */
namespace Gurock.SmartInspect.Router
{
    public enum ListenerState
    {
        Stopped,
        Started,
        Stopping
    }
}
