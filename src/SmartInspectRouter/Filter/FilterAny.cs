/*
 * Group filter that accepts a client as soon as one child filter accepts it, and rejects only when
 * every child rejects.
 */
namespace Gurock.SmartInspect.Router
{
    public class FilterAny : FilterGroup
    {
        #region Methods

        public override bool Accepts(IClient client)
        {
            Logging.Filter.EnterMethod(this, "Accepts");

            bool accepts = false;
            if (Filters.Count > 0)
            {
                foreach (IFilter filter in Filters)
                {
                    if (filter.Accepts(client))
                    {
                        accepts = true;
                        break;
                    }
                }
            }
            else
            {
                Logging.Filter.LogWarning("No filters");
                // An empty group accepts rather than rejects, the same as FilterAll, so an
                // unconfigured group never blocks a client.
                accepts = true;
            }
            Logging.Filter.LogBool("accepts", accepts);
            Logging.Filter.LeaveMethod(this, "Accepts");

            return accepts;
        }

        #endregion
    }
}
