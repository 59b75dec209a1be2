/*
 * Filter value for the client's host name, as taken from its log header.
 */
namespace Gurock.SmartInspect.Router
{
    public class HostFilter : Filter
    {
        #region Methods

        protected override string GetValue(IClient client)
        {
            return client.HostName;
        }

        #endregion
    }
}
