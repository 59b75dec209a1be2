/*
 * Lists the four states of a client notifier: unstarted, running, stopping and stopped.
 */
namespace Gurock.SmartInspect.Router
{
    public enum ClientNotifierState
    {
        Unstarted,
        Running,
        Stopping,
        Stopped
    }
}
