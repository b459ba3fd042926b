// Stand-in for Caliburn.Micro 3 (not served): the event aggregator. A message goes to every
// subscriber that implements IHandle<T> for a T the message's type is assignable to.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Caliburn.Micro
{
    public interface IHandle
    {
    }

    public interface IHandle<TMessage> : IHandle
    {
        void Handle(TMessage message);
    }

    public interface IEventAggregator
    {
        void Subscribe(object subscriber);
        void PublishOnCurrentThread(object message);
        void PublishOnBackgroundThread(object message);
        void PublishOnUIThread(object message);
    }

    public class EventAggregator : IEventAggregator
    {
        /// <summary>
        /// The UI dispatcher, captured by the bootstrapper at start-up. Without one (tests), UI
        /// thread publishing runs on the calling thread.
        /// </summary>
        internal static Dispatcher UIDispatcher { get; set; }

        private readonly List<object> subscribers = new List<object>();

        public void Subscribe(object subscriber)
        {
            lock (subscribers)
            {
                if (!subscribers.Contains(subscriber))
                {
                    subscribers.Add(subscriber);
                }
            }
        }

        public void PublishOnCurrentThread(object message)
        {
            object[] targets;
            lock (subscribers)
            {
                targets = subscribers.ToArray();
            }

            var messageType = message.GetType();
            foreach (var subscriber in targets)
            {
                var handlers = subscriber.GetType().GetInterfaces().Where(i => i.IsGenericType
                    && i.GetGenericTypeDefinition() == typeof(IHandle<>)
                    && i.GetGenericArguments()[0].IsAssignableFrom(messageType));
                foreach (var handler in handlers)
                {
                    handler.GetMethod(nameof(IHandle<object>.Handle)).Invoke(subscriber, new[] { message });
                }
            }
        }

        public void PublishOnBackgroundThread(object message)
        {
            Task.Run(() => PublishOnCurrentThread(message));
        }

        public void PublishOnUIThread(object message)
        {
            if (UIDispatcher == null || UIDispatcher.CheckAccess())
            {
                PublishOnCurrentThread(message);
            }
            else
            {
                PublishThroughDispatcher(message);
            }
        }

        /// <summary>
        /// Kept apart because Mono's WindowsBase lacks Dispatcher.Invoke(Action).
        /// </summary>
        private void PublishThroughDispatcher(object message)
        {
            UIDispatcher.Invoke(() => PublishOnCurrentThread(message));
        }
    }
}
