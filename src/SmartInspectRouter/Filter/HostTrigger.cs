/*
 * Substitutes the client's host name wherever the %hostname% placeholder appears.
 */
namespace Gurock.SmartInspect.Router
{
    public class HostTrigger : ITrigger
    {
        #region Methods

        public string Expand(IClient client)
        {
            return client.HostName;
        }

        #endregion

        #region Properties

        public string Name
        {
            get
            {
                return "%hostname%";
            }
        }

        #endregion
    }
}
