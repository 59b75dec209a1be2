/*
 * A single allow or deny rule that compares a string against a reference value. Allows returns
 * true or false when the value matches and null when it does not, which lets Filter.Accepts move
 * on to the next rule.
 */
using System;

namespace Gurock.SmartInspect.Router
{

    public class FilterRule : IFilterRule
    {
        #region Fields

        private FilterRuleType m_Type;
        private bool m_Wildcard;
        private string m_Reference;

        #endregion

        #region Constructors

        public FilterRule(FilterRuleType type, string reference)
        {
            if (reference == null)
            {
                throw new ArgumentNullException("reference");
            }

            m_Type = type;
            m_Reference = reference;
            // A reference of exactly "*" matches every value, null and empty included, and skips
            // the comparison.
            m_Wildcard = reference.Equals("*");
        }

        #endregion

        #region Methods

        public bool? Allows(string value)
        {
            Logging.Filter.EnterMethod(this, "Allows");

            bool match;
            if (m_Wildcard)
            {
                Logging.Filter.LogMessage("Wildcard!");
                match = true;
            }
            else
            {
                Logging.Filter.LogString("value", value);
                // The comparison ignores case under the invariant culture, so reference "Host1"
                // matches "host1". A null value does not match.
                match = m_Reference.Equals(value, StringComparison.InvariantCultureIgnoreCase);
            }
            Logging.Filter.LogBool("match", match);
            // Null means no verdict. Any FilterRuleType other than Deny counts as allow.
            bool? result = null;
            if (match)
            {
                if (m_Type == FilterRuleType.Deny)
                {
                    Logging.Filter.LogWarning("Denied!");
                    result = false;
                }
                else
                {
                    Logging.Filter.LogMessage("Allowed");
                    result = true;
                }
            }
            Logging.Filter.LeaveMethod(this, "Allows");

            return result;
        }

        #endregion
    }
}
