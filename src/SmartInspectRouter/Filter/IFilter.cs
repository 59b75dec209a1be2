/*
 * A filter answers, for one client, whether it accepts that client.
 */
namespace Gurock.SmartInspect.Router
{
    public interface IFilter
    {
        bool Accepts(IClient client);
    }
}
