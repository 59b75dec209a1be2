/*
 * Placeholder %connection%, which expands to the client's GUID connection string, so every client
 * instance yields a distinct value.
 */
namespace Gurock.SmartInspect.Router
{
    public class ConnectionTrigger : ITrigger
    {
        #region Methods

        public string Expand(IClient client)
        {
            return client.Connection;
        }

        #endregion

        #region Properties

        public string Name
        {
            get
            {
                return "%connection%";
            }
        }

        #endregion
    }
}
