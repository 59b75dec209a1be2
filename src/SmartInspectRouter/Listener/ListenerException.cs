/*
 * Exception for listener misuse, such as starting a listener that is not stopped.
 */
using System;

namespace Gurock.SmartInspect.Router
{
    public class ListenerException : Exception
    {
        #region Constructors

        public ListenerException(string message)
            : base(message)
        {
        }

        #endregion
    }
}
