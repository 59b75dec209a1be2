namespace Gurock.SmartInspect.Router
{
    public interface IFilterRule
    {
        /// <summary>True or false when the rule matches the value, null when it does not.</summary>
        bool? Allows(string value);
    }
}
