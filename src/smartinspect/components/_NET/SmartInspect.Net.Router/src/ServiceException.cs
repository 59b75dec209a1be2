/*
 * Exception type carrying only a message, raised for service failures.
 */
namespace Gurock.SmartInspect.Router
{
    public class ServiceException : System.Exception
    {
        public ServiceException(string message) : base(message) { }
    }
}
