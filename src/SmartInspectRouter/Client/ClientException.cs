/*
 * Exception type for client failures; it carries only a message.
 */
using System;

namespace Gurock.SmartInspect.Router
{
    public class ClientException : Exception
    {
        #region Constructors

        public ClientException(string message)
            : base(message)
        {
        }

        #endregion
    }
}
