/*
 * Wraps one value of any type for an event; its setter lets a handler hand a replacement back.
 */
using System;

namespace Mirotix.Platform
{
    public class EventArgs<TValue> : EventArgs
    {
        private TValue value;

        public EventArgs(TValue value)
        {
            this.value = value;
        }

        public TValue Value
        {
            get { return value; }
            set { this.value = value; }
        }
    }
}
