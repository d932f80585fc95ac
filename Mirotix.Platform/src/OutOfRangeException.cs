/*
 * Exception that keeps the offending value in a public field beside the message; the two-argument
 * constructor passes no inner exception.
 */
using System;

namespace Mirotix.Platform
{
    public class OutOfRangeException : Exception
    {
        public Object Value;

        public OutOfRangeException(string message, object value)
            : this(message, value, null)
        {
        }

        public OutOfRangeException(string message, object value, Exception innerException)
            : base(message, innerException)
        {
            this.Value = value;
        }
    }
}
