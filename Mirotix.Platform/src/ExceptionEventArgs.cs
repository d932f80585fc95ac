using System;

namespace Mirotix.Platform
{
    /// <summary>
    /// ExceptionEventArgs class supports reaching out with exception information
    /// to registered handlers
    /// </summary>
    public class ExceptionEventArgs : EventArgs
    {
        /// <summary>
        /// Holds whatever was passed in; null is stored as given and returned unchanged by the
        /// Exception property.
        /// </summary>
        private Exception m_exception;

        /// <summary>
        /// ExceptionEventArgs constructor
        /// Implements the exception property by setting the local variable from
        /// the incoming param
        /// </summary>
        /// <param name="e"></param>
        public ExceptionEventArgs(Exception e)
        {
            // No copy or validation is made, so handlers see the same exception instance the
            // raiser passed.
            m_exception = e;
        }

        /// <summary>
        /// The exception property
        /// </summary>
        public Exception Exception
        {
            get
            {
                return m_exception;
            }
        }
    }
}
