using System;

namespace RSMinerve.Infrastructure
{
    /// <summary>
    /// A message for the status bar; an action marked as starting shows the busy indicator until the next notification.
    /// </summary>
    public class StatusNotification
    {
        public StatusNotification(string message, bool isStartingAction = false, Exception error = null)
        {
            Message = message;
            IsStartingAction = isStartingAction;
            Error = error;
        }

        public string Message { get; private set; }

        public bool IsStartingAction { get; private set; }

        public Exception Error { get; private set; }
    }
}
