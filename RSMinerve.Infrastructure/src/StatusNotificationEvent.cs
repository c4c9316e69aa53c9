/*
 * Prism pub-sub event type whose payload is a StatusNotification.
 */
using Microsoft.Practices.Prism.PubSubEvents;

namespace RSMinerve.Infrastructure
{
    public class StatusNotificationEvent : PubSubEvent<StatusNotification>
    {
    }
}
