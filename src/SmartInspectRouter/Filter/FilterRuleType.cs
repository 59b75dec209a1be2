/*
 * Lists the two kinds of filter rule: allow and deny.
 */
namespace Gurock.SmartInspect.Router
{
    public enum FilterRuleType
    {
        Allow,
        Deny
    }
}
