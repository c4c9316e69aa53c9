/*
 * Event data holding a string's previous and new values, both assigned in the constructor and not
 * settable from outside the class.
 */
using System;

namespace RSMinerve.RS.Events
{
    public class StringChangedEventArgs : EventArgs
    {
        public StringChangedEventArgs(string oldValue, string newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public string OldValue { get; private set; }

        public string NewValue { get; private set; }
    }
}
