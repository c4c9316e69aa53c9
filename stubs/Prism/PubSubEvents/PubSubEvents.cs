// Stand-in for Prism 5 (Microsoft.Practices.Prism.PubSubEvents): the event aggregator and weakly held subscriptions.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Practices.Prism.PubSubEvents
{
    public enum ThreadOption { PublisherThread, UIThread, BackgroundThread }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    /// <summary>One shared event instance per event type; UIThread subscribers run on the context captured here.</summary>
    [Export(typeof(IEventAggregator))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> events = new Dictionary<Type, EventBase>();
        private readonly SynchronizationContext syncContext = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (events)
            {
                if (!events.TryGetValue(typeof(TEventType), out EventBase existing))
                {
                    existing = new TEventType { SynchronizationContext = syncContext };
                    events[typeof(TEventType)] = existing;
                }
                return (TEventType)existing;
            }
        }
    }

    public abstract class EventBase
    {
        public SynchronizationContext SynchronizationContext { get; set; }
    }

    public sealed class SubscriptionToken
    {
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<Subscription> subscriptions = new List<Subscription>();

        /// <summary>
        /// Subscriptions are always held weakly in this stub and the token cannot be handed back,
        /// because there is no Unsubscribe, filter or keepSubscriberReferenceAlive overload as in
        /// Prism's PubSubEvent.
        /// </summary>
        public SubscriptionToken Subscribe(Action<TPayload> action) => Subscribe(action, ThreadOption.PublisherThread);

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption)
        {
            if (threadOption == ThreadOption.UIThread && SynchronizationContext == null)
            {
                throw new InvalidOperationException("To use the UIThread option for subscribing, the EventAggregator must be constructed on the UI thread.");
            }
            var subscription = new Subscription(action, threadOption, SynchronizationContext);
            lock (subscriptions) subscriptions.Add(subscription);
            return subscription.Token;
        }

        public virtual void Publish(TPayload payload)
        {
            var actions = new List<KeyValuePair<Subscription, Action<TPayload>>>();
            lock (subscriptions)
            {
                for (int i = subscriptions.Count - 1; i >= 0; i--)
                {
                    Action<TPayload> action = subscriptions[i].GetAction();
                    if (action == null) subscriptions.RemoveAt(i);
                    else actions.Insert(0, new KeyValuePair<Subscription, Action<TPayload>>(subscriptions[i], action));
                }
            }
            foreach (var pair in actions) pair.Key.Invoke(pair.Value, payload);
        }

        /// <summary>Holds the subscriber weakly: the target object through a WeakReference, the method by its MethodInfo.</summary>
        private sealed class Subscription
        {
            private readonly WeakReference target;
            private readonly MethodInfo method;
            private readonly ThreadOption threadOption;
            private readonly SynchronizationContext context;

            public Subscription(Action<TPayload> action, ThreadOption threadOption, SynchronizationContext context)
            {
                // A null action fails here with NullReferenceException, whereas Prism's
                // DelegateReference throws ArgumentNullException.
                target = action.Target == null ? null : new WeakReference(action.Target);
                method = action.Method;
                this.threadOption = threadOption;
                this.context = context;
            }

            public SubscriptionToken Token { get; } = new SubscriptionToken();

            public Action<TPayload> GetAction()
            {
                if (method.IsStatic) return (Action<TPayload>)method.CreateDelegate(typeof(Action<TPayload>));
                object instance = target?.Target;
                return instance == null ? null : (Action<TPayload>)method.CreateDelegate(typeof(Action<TPayload>), instance);
            }

            public void Invoke(Action<TPayload> action, TPayload payload)
            {
                switch (threadOption)
                {
                    case ThreadOption.UIThread:
                        context.Post(o => action((TPayload)o), payload);
                        break;
                    case ThreadOption.BackgroundThread:
                        Task.Run(() => action(payload));
                        break;
                    default:
                        action(payload);
                        break;
                }
            }
        }
    }
}
