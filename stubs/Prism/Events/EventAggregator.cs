// Stand-in for Prism.Events (IEventAggregator, PubSubEvent, SubscriptionToken, ThreadOption);
// Prism is not served by the package registry here.
namespace Prism.Events
{
    public enum ThreadOption
    {
        /// <summary>The subscriber runs on the publisher's thread.</summary>
        PublisherThread,
        /// <summary>The subscriber runs through the SynchronizationContext captured when the aggregator was made.</summary>
        UIThread,
        /// <summary>The subscriber runs on a thread-pool thread.</summary>
        BackgroundThread
    }

    public sealed class SubscriptionToken
    {
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new();
        private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var existing))
                {
                    existing = new TEventType { SynchronizationContext = _uiContext };
                    _events[typeof(TEventType)] = existing;
                }
                return (TEventType)existing;
            }
        }
    }

    public abstract class EventBase
    {
        /// <summary>
        /// Subscribers are held by strong references and stay alive until unsubscribed, whereas
        /// Prism's default subscription keeps only a weak reference to the subscriber.
        /// </summary>
        private readonly List<(SubscriptionToken Token, Delegate Action, ThreadOption Option)> _subscriptions = new();

        public SynchronizationContext? SynchronizationContext { get; set; }

        protected SubscriptionToken InternalSubscribe(Delegate action, ThreadOption option)
        {
            ArgumentNullException.ThrowIfNull(action);
            var token = new SubscriptionToken();
            lock (_subscriptions) _subscriptions.Add((token, action, option));
            return token;
        }

        protected void InternalUnsubscribe(Delegate action)
        {
            lock (_subscriptions) _subscriptions.RemoveAll(s => s.Action.Equals(action));
        }

        public void Unsubscribe(SubscriptionToken token)
        {
            lock (_subscriptions) _subscriptions.RemoveAll(s => s.Token == token);
        }

        protected void InternalPublish(Action<Delegate> invoke)
        {
            (SubscriptionToken, Delegate Action, ThreadOption Option)[] targets;
            lock (_subscriptions) targets = _subscriptions.ToArray();
            foreach (var target in targets)
            {
                var action = target.Action;
                switch (target.Option)
                {
                    // With no captured context, a UIThread subscriber runs on the publisher's
                    // thread here; Prism instead refuses a UIThread subscription when the
                    // aggregator was not created on the UI thread.
                    case ThreadOption.UIThread when SynchronizationContext != null:
                        SynchronizationContext.Post(_ => invoke(action), null);
                        break;
                    case ThreadOption.BackgroundThread:
                        Task.Run(() => invoke(action));
                        break;
                    default:
                        invoke(action);
                        break;
                }
            }
        }
    }

    public class PubSubEvent : EventBase
    {
        public SubscriptionToken Subscribe(Action action) => Subscribe(action, ThreadOption.PublisherThread);
        public SubscriptionToken Subscribe(Action action, ThreadOption threadOption) => InternalSubscribe(action, threadOption);
        public void Unsubscribe(Action action) => InternalUnsubscribe(action);
        public void Publish() => InternalPublish(d => ((Action)d)());
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action) => Subscribe(action, ThreadOption.PublisherThread);
        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption) => InternalSubscribe(action, threadOption);
        public void Unsubscribe(Action<TPayload> action) => InternalUnsubscribe(action);
        public void Publish(TPayload payload) => InternalPublish(d => ((Action<TPayload>)d)(payload));
    }
}
