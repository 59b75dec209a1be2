/*
 * Filter whose rules are matched against the client's application name.
 */
namespace Gurock.SmartInspect.Router
{
    public class ApplicationFilter : Filter
    {
        #region Methods

        protected override string GetValue(IClient client)
        {
            return client.AppName;
        }

        #endregion
    }
}
