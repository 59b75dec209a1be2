/*
 * Placeholder %appname%: Name gives the token and Expand gives the client's application name.
 */
namespace Gurock.SmartInspect.Router
{
    public class ApplicationTrigger : ITrigger
    {
        #region Methods

        public string Expand(IClient client)
        {
            return client.AppName;
        }

        #endregion

        #region Properties

        public string Name
        {
            get
            {
                return "%appname%";
            }
        }

        #endregion
    }
}
