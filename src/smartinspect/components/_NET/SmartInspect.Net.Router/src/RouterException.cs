/*
 * Exception type carrying only a message, raised for router failures.
 */
namespace Gurock.SmartInspect.Router
{
    public class RouterException : System.Exception
    {
        public RouterException(string message) : base(message) { }
    }
}
