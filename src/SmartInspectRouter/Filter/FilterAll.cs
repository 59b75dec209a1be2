/*
 * Group filter that accepts a client only when every child filter accepts it, and stops at the
 * first rejection. An empty group accepts and logs a warning.
 */
namespace Gurock.SmartInspect.Router
{
    public class FilterAll : FilterGroup
    {
        #region Methods

        public override bool Accepts(IClient client)
        {
            Logging.Filter.EnterMethod(this, "Accepts");

            bool accepts = true;
            if (Filters.Count > 0)
            {
                foreach (IFilter filter in Filters)
                {
                    // After a rejection the later filters are skipped, so their rule checks and
                    // logging never run.
                    if (!filter.Accepts(client))
                    {
                        accepts = false;
                        break;
                    }
                }
            }
            else
            {
                Logging.Filter.LogWarning("No filters");
            }
            Logging.Filter.LogBool("accepts", accepts);
            Logging.Filter.LeaveMethod(this, "Accepts");

            return accepts;
        }

        #endregion
    }
}
