/*
 * Base for filters that test a single field. A subclass picks which client string to examine.
 * Accepts runs that string through the ordered Rules list, and the first rule that returns a
 * non-null verdict decides. Callers fill Rules after construction.
 */
using System.Collections.Generic;

namespace Gurock.SmartInspect.Router
{
    public abstract class Filter : IFilter
    {
        #region Constructors

        public Filter()
        {
            Rules = new List<IFilterRule>();
        }

        #endregion

        #region Properties

        public IList<IFilterRule> Rules { get; private set; }

        #endregion

        #region Abstract

        protected abstract string GetValue(IClient client);

        #endregion

        #region Methods

        public bool Accepts(IClient client)
        {
            Logging.Filter.EnterMethod(this, "Accepts");

            // The client passes by default: with no rules, with a null or empty value, or when no
            // rule matches. Example: with rules [Deny "a", Allow "*"] and value "A", the first
            // rule matches and the result is false.
            bool accept = true;
            if (Rules.Count > 0)
            {
                string value = GetValue(client);
                if (!string.IsNullOrEmpty(value))
                {
                    foreach (IFilterRule rule in Rules)
                    {
                        bool? allows = rule.Allows(value);
                        if (allows != null)
                        {
                            accept = allows.Value;
                            break;
                        }
                    }
                }
            }
            else
            {
                Logging.Filter.LogWarning("No rules");
            }
            Logging.Filter.LogBool("accepts", accept);
            Logging.Filter.LeaveMethod(this, "Accepts");

            return accept;
        }

        #endregion
    }
}
