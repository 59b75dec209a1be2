/*
 * Lists the three states of a router: stopped, started and stopping.
 */
namespace Gurock.SmartInspect.Router
{
    public enum RouterState
    {
        Stopped,
        Started,
        Stopping
    }
}
