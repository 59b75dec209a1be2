/*
 * Base for types that raise OnError with an exception; with no subscriber the error is dropped.
 */
using System;

namespace Gurock.SmartInspect.Router
{
    public abstract class Traceable
    {
        #region Events

        public event ErrorEventHandler OnError;

        #endregion

        #region Methods

        protected virtual void DoError(Exception error)
        {
            ErrorEventHandler handler = OnError;
            if (handler != null)
            {
                handler(this, new ErrorEventArgs(error));
            }
        }

        #endregion
    }
}
