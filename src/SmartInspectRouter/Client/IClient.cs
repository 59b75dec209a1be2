/*
 * Describes a routed client: its connection, its address, settable application and host names, and
 * a connected flag.
 */
namespace Gurock.SmartInspect.Router
{
    public interface IClient
    {
        string Connection { get; }

        string AppName { get; set; }

        string HostName { get; set; }

        bool Connected { get; set; }

        string Address { get; }
    }
}
